/*
 * Converts between the members of one enum type and the display labels a derived class supplies
 * through Label. ConvertTo gives the label, and ConvertFrom accepts either a label or a member
 * name. The standard-values members make the grid offer a fixed list of every member, with no free
 * text.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace ArcInterfaces.Io
{
    /// <summary>
    /// Shows the members of a protocol enum by their labels in the setup grid and turns a label,
    /// or a member name, back into the member. Labels are matched after trimming and ignoring
    /// case.
    /// </summary>
    public abstract class ProtocolTypeConverter : TypeConverter
    {
        private readonly Type _enumType;

        /// <summary>
        /// Throws ArgumentException unless given an enum type, so every later Enum call on
        /// _enumType has a valid type.
        /// </summary>
        protected ProtocolTypeConverter(Type enumType)
        {
            if (enumType == null || !enumType.IsEnum) throw new ArgumentException("An enum type is required.", "enumType");
            _enumType = enumType;
        }

        /// <summary>Display text for one member of the enum.</summary>
        protected abstract string Label(object value);

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Labels are tried before member names: the text " cw " is trimmed to "cw", and a member
        /// labelled "CW" matches before any member named "Cw". Text that matches neither throws
        /// FormatException.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            // Non-string values go to the base converter, which throws NotSupportedException for
            // them.
            if (text == null) return base.ConvertFrom(context, culture, value);
            text = text.Trim();
            foreach (object member in Enum.GetValues(_enumType))
            {
                if (string.Equals(Label(member), text, StringComparison.OrdinalIgnoreCase)) return member;
            }
            foreach (string name in Enum.GetNames(_enumType))
            {
                if (string.Equals(name, text, StringComparison.OrdinalIgnoreCase)) return Enum.Parse(_enumType, name);
            }
            throw new FormatException("'" + text + "' is not a valid " + _enumType.Name + ".");
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only members of this enum type get a label; anything else, including null, is left
            // to the base conversion.
            if (destinationType == typeof(string) && value != null && _enumType.IsInstanceOfType(value))
            {
                return Label(value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(Enum.GetValues(_enumType));
        }

        /// <summary>
        /// Rejects values outside the declared members, such as an integer cast to the enum type.
        /// </summary>
        public override bool IsValid(ITypeDescriptorContext context, object value)
        {
            return value != null && _enumType.IsInstanceOfType(value) && Enum.IsDefined(_enumType, value);
        }
    }
}

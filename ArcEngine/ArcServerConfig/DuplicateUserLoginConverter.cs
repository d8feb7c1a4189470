/*
 * Converts between the two DuplicateUserLogin values and spaced display labels, and parses those
 * labels back after trimming and ignoring case. Any value or string it does not recognize goes to
 * the base enum converter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace ArcEngine.ArcServerConfig;

internal sealed class DuplicateUserLoginConverter : EnumConverter
{
    private const string ReplaceExistingLabel = "Replace Existing";
    private const string RejectNewLabel = "Reject New";

    public DuplicateUserLoginConverter() : base(typeof(DuplicateUserLogin))
    {
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is DuplicateUserLogin selection)
        {
            // Only the two known members get labels; any other value, such as an undefined numeric
            // cast, is handed to the base converter.
            return selection switch
            {
                DuplicateUserLogin.ReplaceExisting => ReplaceExistingLabel,
                DuplicateUserLogin.RejectNew => RejectNewLabel,
                _ => base.ConvertTo(context, culture, value, destinationType)
            };
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string label)
        {
            // Because of the trim and the OrdinalIgnoreCase comparison, " reject new " yields
            // RejectNew; a string that matches neither label falls through to the base converter
            // below.
            var normalizedLabel = label.Trim();
            if (string.Equals(normalizedLabel, ReplaceExistingLabel, StringComparison.OrdinalIgnoreCase))
                return DuplicateUserLogin.ReplaceExisting;
            if (string.Equals(normalizedLabel, RejectNewLabel, StringComparison.OrdinalIgnoreCase))
                return DuplicateUserLogin.RejectNew;
        }

        return base.ConvertFrom(context, culture, value);
    }
}

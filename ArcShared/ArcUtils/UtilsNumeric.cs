using System.Globalization;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Number tests for command arguments and feed fields. Text is read with the invariant culture,
    /// so '.' is the decimal point whatever the server locale.
    /// </summary>
    public static class UtilsNumeric
    {
        /// <summary>
        /// True for an integer or decimal number such as "50", "-3" or "14025.5".
        /// </summary>
        public static bool IsNumeric(string value)
        {
            double result;
            return !string.IsNullOrWhiteSpace(value)
                && double.TryParse(value.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// True for the digits 0 to 9.
        /// </summary>
        public static bool IsNumeric(char value)
        {
            return value >= '0' && value <= '9';
        }

        public static bool IsDouble(string value)
        {
            double result;
            return !string.IsNullOrWhiteSpace(value)
                && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static bool IsFloat(this string value)
        {
            float result;
            return !string.IsNullOrWhiteSpace(value)
                && float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }
    }
}

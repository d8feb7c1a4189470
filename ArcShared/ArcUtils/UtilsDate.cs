using System;
using System.Globalization;

namespace ArcShared.ArcUtils
{
    public static class UtilsDate
    {
        /// <summary>
        /// True when the text reads as a date and time in the invariant culture, e.g.
        /// "12-Jan-2024 12:34".
        /// </summary>
        public static bool IsDate(string value)
        {
            DateTime result;
            return !string.IsNullOrWhiteSpace(value)
                && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result);
        }
    }
}

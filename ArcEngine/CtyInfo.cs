using System;
using System.Globalization;

namespace ArcEngine
{
    /// <summary>
    /// One country record of the country prefix file: entity name, primary prefix, zones,
    /// continent, position and UTC offset. Longitude and time offset are held with the file's
    /// sign reversed (east positive, offset as hours to add to UTC), as CtyCache reads them.
    /// </summary>
    public sealed class CtyInfo
    {
        public string Country { get; set; }
        /// <summary>
        /// Primary prefix of the entity, e.g. "K" or "DL".
        /// </summary>
        public string Cty { get; set; }
        public byte CqZone { get; set; }
        public byte ItuZone { get; set; }
        public string Continent { get; set; }
        public float Latitude { get; set; }
        public float Longitude { get; set; }
        public string TimeOffset { get; set; }

        public CtyInfo()
        {
            Country = string.Empty;
            Cty = string.Empty;
            Continent = string.Empty;
            TimeOffset = string.Empty;
        }

        /// <summary>
        /// Copies a record so per-alias overrides leave the original untouched.
        /// </summary>
        public CtyInfo(CtyInfo source)
        {
            Country = source.Country;
            Cty = source.Cty;
            CqZone = source.CqZone;
            ItuZone = source.ItuZone;
            Continent = source.Continent;
            Latitude = source.Latitude;
            Longitude = source.Longitude;
            TimeOffset = source.TimeOffset;
        }

        /// <summary>
        /// A zone override such as "(5)" or "[8]" without its brackets; a whole number 0-255.
        /// </summary>
        internal static byte ScrubZone(string value)
        {
            return byte.Parse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        internal static string ScrubInfo(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// A "~offset~" override, negated like the header offset, so "~5~" is kept as "-5".
        /// </summary>
        internal static string ScrubTimeOffset(string value)
        {
            return (-double.Parse((value ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture))
                .ToString(CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return Cty + " " + Country;
        }
    }
}

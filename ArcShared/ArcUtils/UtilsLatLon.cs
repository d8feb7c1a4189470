using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Positions in decimal degrees, north and east positive.
    /// </summary>
    public static class UtilsLatLon
    {
        private const double EarthRadiusMiles = 3958.7613;
        private const double Rad = Math.PI / 180.0;

        private static readonly Regex Qra = new Regex(
            @"^[A-R]{2}[0-9]{2}(?:[A-X]{2}(?:[0-9]{2})?)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// "DD MM NS DD MM EW" form: six tokens such as "30 40 N 97 46 W". isLatitude picks the
        /// first three (latitude) or the last three (longitude). Throws FormatException for any
        /// other text.
        /// </summary>
        public static float LatLonStringToFloat(string location, bool isLatitude)
        {
            var items = (location ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length != 6)
                throw new FormatException("Expected DD MM NS DD MM EW.");
            var offset = isLatitude ? 0 : 3;
            var degrees = int.Parse(items[offset], NumberStyles.None, CultureInfo.InvariantCulture);
            var minutes = double.Parse(items[offset + 1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            var hemisphere = items[offset + 2].ToUpperInvariant();
            var limit = isLatitude ? 90 : 180;
            var positive = isLatitude ? "N" : "E";
            var negative = isLatitude ? "S" : "W";
            if (minutes >= 60 || (hemisphere != positive && hemisphere != negative))
                throw new FormatException("Invalid " + (isLatitude ? "latitude" : "longitude") + ".");
            var value = degrees + minutes / 60.0;
            if (value > limit)
                throw new FormatException("Invalid " + (isLatitude ? "latitude" : "longitude") + ".");
            return (float)(hemisphere == negative ? -value : value);
        }

        /// <summary>False only when both values are zero, the "no position" marker.</summary>
        public static bool IsNonZeroLatLon(double lat, double lon)
        {
            return lat != 0 || lon != 0;
        }

        /// <summary>Maidenhead locator of 4, 6 or 8 characters, e.g. FN31, FN31pr, FN31pr21.</summary>
        public static bool IsValidQra(string grid)
        {
            return !string.IsNullOrEmpty(grid) && Qra.IsMatch(grid.Trim());
        }

        /// <summary>Six-character Maidenhead locator of a position, e.g. "FN31pr".</summary>
        public static string LatLonToMaidenHeadGrid(double lat, double lon)
        {
            var x = Math.Min(Math.Max(lon + 180.0, 0.0), 359.999999);
            var y = Math.Min(Math.Max(lat + 90.0, 0.0), 179.999999);
            var field1 = (int)(x / 20.0);
            var field2 = (int)(y / 10.0);
            x -= field1 * 20.0;
            y -= field2 * 10.0;
            var square1 = (int)(x / 2.0);
            var square2 = (int)y;
            x -= square1 * 2.0;
            y -= square2;
            var sub1 = (int)(x * 12.0);
            var sub2 = (int)(y * 24.0);
            return new string(new[]
            {
                (char)('A' + field1), (char)('A' + field2),
                (char)('0' + square1), (char)('0' + square2),
                (char)('a' + sub1), (char)('a' + sub2)
            });
        }

        /// <summary>
        /// Great-circle distance in statute miles and initial (short-path) bearing in degrees from
        /// the first position to the second.
        /// </summary>
        public static void CalcGeodesic(double lat1, double lon1, double lat2, double lon2, ref float distanceMiles, ref float bearing)
        {
            var phi1 = lat1 * Rad;
            var phi2 = lat2 * Rad;
            var deltaLambda = (lon2 - lon1) * Rad;
            var deltaPhi = phi2 - phi1;
            var a = Math.Sin(deltaPhi / 2) * Math.Sin(deltaPhi / 2)
                + Math.Cos(phi1) * Math.Cos(phi2) * Math.Sin(deltaLambda / 2) * Math.Sin(deltaLambda / 2);
            var c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(Math.Max(0.0, 1 - a)));
            distanceMiles = (float)(EarthRadiusMiles * c);
            var y = Math.Sin(deltaLambda) * Math.Cos(phi2);
            var x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(deltaLambda);
            var degrees = Math.Atan2(y, x) / Rad;
            bearing = (float)((degrees + 360.0) % 360.0);
        }

        /// <summary>Long-path bearing: the short-path bearing turned by 180 degrees.</summary>
        public static float GetLongPathBrg(float bearing)
        {
            return (bearing + 180f) % 360f;
        }

        public static float MilesToKm(float miles)
        {
            return miles * 1.609344f;
        }
    }
}

using System;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Sunrise and sunset times from the low-precision solar position formulas (accurate to about
    /// one or two minutes between 1801 and 2099).
    /// </summary>
    public static class SunCalculations
    {
        private const double Rad = Math.PI / 180.0;

        /// <summary>
        /// Times in hours UTC at which the sun's centre (or its upper limb when upperLimb is true)
        /// crosses altitude degrees on the given date. Longitude is east positive, latitude north
        /// positive. Returns 0 normally, +1 when the sun stays above the altitude all day (rise and
        /// set then straddle the southing by 12 h) and -1 when it stays below (both equal the
        /// southing). The times may fall outside 0..24.
        /// </summary>
        public static int SunRiseSet(int year, int month, int day, double lon, double lat, double altitude,
            bool upperLimb, ref double rise, ref double set)
        {
            // Days since 2000 Jan 0.0 UT, taken at local noon.
            var d = DaysSince2000Jan0(year, month, day) + 0.5 - lon / 360.0;
            var siderealTime = Revolution(Gmst0(d) + 180.0 + lon);
            double rightAscension, declination, radius;
            SunRaDec(d, out rightAscension, out declination, out radius);
            var southing = 12.0 - Rev180(siderealTime - rightAscension) / 15.0;
            // Apparent radius of the solar disc in degrees.
            var sunRadius = 0.2666 / radius;
            if (upperLimb)
                altitude -= sunRadius;

            var result = 0;
            double halfArc;
            var cost = (Sind(altitude) - Sind(lat) * Sind(declination)) / (Cosd(lat) * Cosd(declination));
            if (cost >= 1.0)
            {
                result = -1;
                halfArc = 0.0;
            }
            else if (cost <= -1.0)
            {
                result = 1;
                halfArc = 12.0;
            }
            else
                halfArc = Math.Acos(cost) / Rad / 15.0;
            rise = southing - halfArc;
            set = southing + halfArc;
            return result;
        }

        private static long DaysSince2000Jan0(int year, int month, int day)
        {
            return 367L * year - (7 * (year + (month + 9) / 12)) / 4 + (275 * month) / 9 + day - 730530L;
        }

        private static void SunPosition(double d, out double longitude, out double radius)
        {
            var meanAnomaly = Revolution(356.0470 + 0.9856002585 * d);
            var perihelion = 282.9404 + 4.70935E-5 * d;
            var eccentricity = 0.016709 - 1.151E-9 * d;
            var eccentricAnomaly = meanAnomaly + eccentricity / Rad * Sind(meanAnomaly) * (1.0 + eccentricity * Cosd(meanAnomaly));
            var x = Cosd(eccentricAnomaly) - eccentricity;
            var y = Math.Sqrt(1.0 - eccentricity * eccentricity) * Sind(eccentricAnomaly);
            radius = Math.Sqrt(x * x + y * y);
            longitude = Math.Atan2(y, x) / Rad + perihelion;
            if (longitude >= 360.0)
                longitude -= 360.0;
        }

        private static void SunRaDec(double d, out double rightAscension, out double declination, out double radius)
        {
            double longitude;
            SunPosition(d, out longitude, out radius);
            var x = radius * Cosd(longitude);
            var y = radius * Sind(longitude);
            var obliquity = 23.4393 - 3.563E-7 * d;
            var z = y * Sind(obliquity);
            y = y * Cosd(obliquity);
            rightAscension = Math.Atan2(y, x) / Rad;
            declination = Math.Atan2(z, Math.Sqrt(x * x + y * y)) / Rad;
        }

        private static double Gmst0(double d)
        {
            return Revolution(180.0 + 356.0470 + 282.9404 + (0.9856002585 + 4.70935E-5) * d);
        }

        private static double Revolution(double x)
        {
            return x - 360.0 * Math.Floor(x / 360.0);
        }

        private static double Rev180(double x)
        {
            return x - 360.0 * Math.Floor(x / 360.0 + 0.5);
        }

        private static double Sind(double x)
        {
            return Math.Sin(x * Rad);
        }

        private static double Cosd(double x)
        {
            return Math.Cos(x * Rad);
        }
    }
}

/*
 * Maps a numeric code of up to five digits to callbook extension data: ARRL section, county, grid
 * square and, when both parse, latitude and longitude. The public lookup validates the code and
 * splits it into a table number and an offset within that table. The table number is the leading
 * digit of a five-digit code, otherwise 0. Five parallel dispatch helpers then read each field
 * from one of ten static tables, CallbookExt0 to CallbookExt9. An invalid code or any exception
 * inside the lookup yields null, so callers get either a filled object or null.
 */
using System;
using System.Globalization;
using ArcInterfaces;
using log4net;

namespace ArcCallbookExt
{
    public static class CbExtLookup
    {
        /// <summary>
        /// Only the catch in GetCallbookExtensionDat writes to this logger.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("CbExtLookup");

        /// <summary>
        /// Returns null when the code is longer than five characters or not all digits, and also
        /// when anything inside the lookup throws; a null zip throws at the length check and lands
        /// in the catch.
        /// </summary>
        public static CallbookExtensionDat GetCallbookExtensionDat(string zip)
        {
            CallbookExtensionDat cb = null;

            try
            {
                if (IsValidZip(zip))
                {
                    // For "90210", extNmbr is 9 and index is 90210 - 90000 = 210; for the
                    // four-digit "1234", extNmbr is 0 and index is 1234, the same slot as "01234".
                    int extNmbr = GetExtNmbr(zip);
                    // An empty string passes IsValidZip but fails here with a FormatException,
                    // which the catch turns into null.
                    int zipI = Convert.ToInt32(zip);
                    int index = zipI - (extNmbr * 10000);

                    cb = new CallbookExtensionDat();
                    cb.ArrlSection = GetArrlSection(extNmbr, index);
                    cb.County = GetCounty(extNmbr, index);
                    cb.GridSquare = GetGridSquare(extNmbr, index);
                    String lat = GetLat(extNmbr, index);
                    String lon = GetLon(extNmbr, index);
                    // Both coordinates are set together or not at all; if either string fails
                    // invariant-culture parsing, Lat and Lon are left as the new object set them.
                    if (IsFloat(lat) && IsFloat(lon))
                    {
                        cb.Lat = Convert.ToSingle(lat, CultureInfo.InvariantCulture);
                        cb.Lon = Convert.ToSingle(lon, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception ex)
            {
                // Discards any partly filled object, so a failure midway through the lookup never
                // returns mixed data.
                cb = null;
                _log.Error("CallbookExt exception - " + zip + " - " + ex.Message);
            }

            return cb;
        }

        /// <summary>
        /// Each of the five Get helpers uses the same switch on the table number, so a new table
        /// must be added to all of them; numbers outside 0 to 9 give an empty string.
        /// </summary>
        private static String GetArrlSection(int extension, int index)
        {
            switch (extension)
            {
                case 0:
                    return CallbookExt0.ArrlSection(index);
                case 1:
                    return CallbookExt1.ArrlSection(index);
                case 2:
                    return CallbookExt2.ArrlSection(index);
                case 3:
                    return CallbookExt3.ArrlSection(index);
                case 4:
                    return CallbookExt4.ArrlSection(index);
                case 5:
                    return CallbookExt5.ArrlSection(index);
                case 6:
                    return CallbookExt6.ArrlSection(index);
                case 7:
                    return CallbookExt7.ArrlSection(index);
                case 8:
                    return CallbookExt8.ArrlSection(index);
                case 9:
                    return CallbookExt9.ArrlSection(index);
            }

            return string.Empty;
        }

        private static String GetCounty(int extension, int index)
        {
            switch (extension)
            {
                case 0:
                    return CallbookExt0.County(index);
                case 1:
                    return CallbookExt1.County(index);
                case 2:
                    return CallbookExt2.County(index);
                case 3:
                    return CallbookExt3.County(index);
                case 4:
                    return CallbookExt4.County(index);
                case 5:
                    return CallbookExt5.County(index);
                case 6:
                    return CallbookExt6.County(index);
                case 7:
                    return CallbookExt7.County(index);
                case 8:
                    return CallbookExt8.County(index);
                case 9:
                    return CallbookExt9.County(index);
            }

            return string.Empty;
        }

        private static String GetGridSquare(int extension, int index)
        {
            switch (extension)
            {
                case 0:
                    return CallbookExt0.Grid(index);
                case 1:
                    return CallbookExt1.Grid(index);
                case 2:
                    return CallbookExt2.Grid(index);
                case 3:
                    return CallbookExt3.Grid(index);
                case 4:
                    return CallbookExt4.Grid(index);
                case 5:
                    return CallbookExt5.Grid(index);
                case 6:
                    return CallbookExt6.Grid(index);
                case 7:
                    return CallbookExt7.Grid(index);
                case 8:
                    return CallbookExt8.Grid(index);
                case 9:
                    return CallbookExt9.Grid(index);
            }

            return string.Empty;
        }

        private static String GetLat(int extension, int index)
        {
            switch (extension)
            {
                case 0:
                    return CallbookExt0.Lat(index);
                case 1:
                    return CallbookExt1.Lat(index);
                case 2:
                    return CallbookExt2.Lat(index);
                case 3:
                    return CallbookExt3.Lat(index);
                case 4:
                    return CallbookExt4.Lat(index);
                case 5:
                    return CallbookExt5.Lat(index);
                case 6:
                    return CallbookExt6.Lat(index);
                case 7:
                    return CallbookExt7.Lat(index);
                case 8:
                    return CallbookExt8.Lat(index);
                case 9:
                    return CallbookExt9.Lat(index);
            }

            return string.Empty;
        }

        private static String GetLon(int extension, int index)
        {
            switch (extension)
            {
                case 0:
                    return CallbookExt0.Lon(index);
                case 1:
                    return CallbookExt1.Lon(index);
                case 2:
                    return CallbookExt2.Lon(index);
                case 3:
                    return CallbookExt3.Lon(index);
                case 4:
                    return CallbookExt4.Lon(index);
                case 5:
                    return CallbookExt5.Lon(index);
                case 6:
                    return CallbookExt6.Lon(index);
                case 7:
                    return CallbookExt7.Lon(index);
                case 8:
                    return CallbookExt8.Lon(index);
                case 9:
                    return CallbookExt9.Lon(index);
            }

            return string.Empty;
        }

        private static bool IsValidZip(String zip)
        {
            // The length test runs first, so a null zip throws here rather than in IsNumeric; the
            // empty string passes both tests.
            return (zip.Length < 6 && IsNumeric(zip));
        }

        private static int GetExtNmbr (String zip)
        {            
            if (zip.Length == 5)
            {
                // Concatenating with "" turns the char into a one-character string, so Convert
                // parses the digit value; Convert.ToInt16 on the char itself would give its
                // character code, 57 for '9'.
                return Convert.ToInt16(zip[0]+"");
            }

            // Codes of four or fewer digits are all looked up in table 0.
            return 0;
        }

        private static bool IsNumeric(string t)
        {
            // Only ASCII 0 to 9 count as digits, so signs, spaces and other Unicode digits are
            // rejected; an empty input returns true.
            char[] cArr = t.ToCharArray();
            for (int i = 0; i < cArr.Length; i++)
            {
                if (cArr[i] > '9' || cArr[i] < '0')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Uses invariant culture so a decimal point parses the same under every locale; null or
        /// empty input returns false rather than throwing.
        /// </summary>
        public static bool IsFloat(string val)
        {
            Double val2;
            return Double.TryParse(val, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out val2);            
        }
    }
}

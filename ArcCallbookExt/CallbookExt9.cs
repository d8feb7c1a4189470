namespace ArcCallbookExt
{
    /// <summary>
    /// Represents extended info about a radio amateur.
    /// </summary>
    internal sealed partial class CallbookExt9
    {
        /// <summary>
        /// Each row is one record, with columns in a fixed order: 0 section, 1 county or province,
        /// 2 grid, 3 latitude, 4 longitude. Its initialization isn't here, so the accessors rely on
        /// that column order.
        /// </summary>
        private static readonly string[][] data;

        /// <summary>ARRL section.</summary>
        internal static string ArrlSection(int index)
        {
            // Index out of range throws IndexOutOfRangeException; there is no bounds check.
            return data[index][0];
        }

        /// <summary>US county or Canadian province.</summary>
        internal static string County(int index)
        {
            return data[index][1];
        }

        /// <summary>EN34OO format</summary>
        internal static string Grid(int index)
        {
            return data[index][2];
        }

        /// <summary>
        /// Decimal latitude.
        /// </summary>
        internal static string Lat(int index)
        {
            // Returned as text, not parsed, so callers convert it themselves.
            return data[index][3];
        }

        /// <summary>
        /// Decimal longitude.
        /// </summary>
        internal static string Lon(int index)
        {
            return data[index][4];
        }
    }
}

/*
 * Exposes rows of one shared static string table through accessors, each returning a fixed column
 * of the row picked by index.
 */
using ArcInterfaces;

namespace ArcCallbookExt {
    //----------------------------------------------------------
    // Callbook Extensions 7 class
    //----------------------------------------------------------
    internal sealed partial class CallbookExt7 {
        private static readonly string[][] data;    // arrlsection, county, grid, lat, lon

        /// <summary>
        /// No range check is made, so an index outside the table, or a row with too few entries,
        /// throws IndexOutOfRangeException.
        /// </summary>
        internal static string ArrlSection(int index) { return data[index][0]; }
        internal static string County(int index)  { return data[index][1]; }
        internal static string Grid(int index)  { return data[index][2]; }
        internal static string Lat(int index) { return data[index][3]; }
        internal static string Lon(int index) { return data[index][4]; }
    }
}

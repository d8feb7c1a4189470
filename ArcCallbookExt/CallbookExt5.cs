/*
 * Returns text fields for a record by index, each accessor reading a fixed column, 0 through 4,
 * from that row of the shared jagged array.
 */
namespace ArcCallbookExt {
    internal sealed partial class CallbookExt5 {
        internal static string ArrlSection(int index) {
            return data[index][0];
        }
        internal static string County(int index) {
            return data[index][1];
        }
        internal static string Grid(int index) {
            return data[index][2];
        }
        internal static string Lat(int index) {
            return data[index][3];
        }
        internal static string Lon(int index) {
            return data[index][4];
        }
        /// <summary>
        /// Rows need at least five entries; an index outside the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly string[][] data;
    }
}

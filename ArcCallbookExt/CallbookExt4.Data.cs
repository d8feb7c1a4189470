/*
 * Static accessors return one field of a row in a shared string table, choosing the column by its
 * fixed position.
 */
namespace ArcCallbookExt
{
	using System;

	sealed partial class CallbookExt4
	{
		/// <summary>
		/// Accessors read columns 0 to 4 of the row at the given index; an out-of-range index
		/// throws IndexOutOfRangeException.
		/// </summary>
		private static readonly String[][] data;

		internal static String ArrlSection(int index) { return data[index][0]; }
		internal static String County(int index) { return data[index][1]; }
		internal static String Grid(int index) { return data[index][2]; }
		internal static String Lat(int index) { return data[index][3]; }
		internal static String Lon(int index) { return data[index][4]; }
	}
}

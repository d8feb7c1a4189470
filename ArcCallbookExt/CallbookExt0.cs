/*
 * Static accessors each return one fixed column, zero through four, of the row at a given index in
 * a shared jagged string table.
 */
using ArcInterfaces;

namespace ArcCallbookExt
{
	internal sealed partial class CallbookExt0
	{
		/// <summary>
		/// Rows need at least five entries; a bad index or short row throws
		/// IndexOutOfRangeException.
		/// </summary>
		private static readonly string[][] data;

		internal static string ArrlSection(int index)
		{
			return data[index][0];
		}

		internal static string County(int index)
		{
			return data[index][1];
		}

		internal static string Grid(int index)
		{
			return data[index][2];
		}

		internal static string Lat(int index)
		{
			return data[index][3];
		}

		internal static string Lon(int index)
		{
			return data[index][4];
		}

		public CallbookExt0()
		{
		}
	}
}

/*
 * Returns five string fields from one row of a static table, picked by row index, with each
 * accessor reading one fixed column.
 */
using ArcInterfaces;
using log4net;

namespace ArcCallbookExt
{
	internal sealed partial class CallbookExt3
	{
		/// <summary>
		/// Rows need at least five entries (columns 0 to 4). An index outside either bound throws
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
	}
}

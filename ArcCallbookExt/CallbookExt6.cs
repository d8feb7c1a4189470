/*
 * Static accessors each read one fixed column, positions zero to four, from a row of a shared
 * jagged string table chosen by index.
 */
namespace ArcCallbookExt
{
   internal sealed partial class CallbookExt6
   {
      /// <summary>
      /// Each row needs at least five entries, or the higher-column accessors throw.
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

/*
 * Holds a fixed table of 61 county rows and hands out single fields by row index. Each row is five
 * strings: a section code, a county name, a grid string, a latitude and a longitude. Callers pick
 * a row by its zero-based position and call the accessor for the field they need. Nothing is
 * parsed or converted, so every value comes back exactly as written in the table.
 */
namespace ArcCallbookExt
{
    sealed partial class CallbookExt1
    {
        /// <summary>
        /// The row order is the index contract for the accessors below, so inserting or reordering
        /// rows shifts every later index. Some county names appear in more than one section with
        /// the same or different values, for example Greene under ENY and NLI. Those rows stay
        /// distinct because lookup is by position, not by name. Any row used by the accessors must
        /// keep at least five entries in the same column order.
        /// </summary>
        static readonly string[][] data = new string[][]
        {
#region data
new string[] {"WNY","Allegany","FN12cp","42 05 N","78 30 W"},
new string[] {"WNY","Cattaraugus","FN12et","42 13 N","78 47 W"},
new string[] {"WNY","Chautauqua","FN12pc","42 20 N","79 20 W"},
new string[] {"WNY","Erie","FN03wb","42 54 N","78 42 W"},
new string[] {"WNY","Genesee","FN13pd","42 50 N","78 00 W"},
new string[] {"WNY","Niagara","FN03tg","43 10 N","78 50 W"},
new string[] {"WNY","Orleans","FN13sg","43 22 N","78 16 W"},
new string[] {"WNY","Wyoming","FN12wu","42 44 N","78 10 W"},
new string[] {"ENY","Albany","FN22dc","42 38 N","73 52 W"},
new string[] {"ENY","Clinton","FN34bf","44 44 N","73 34 W"},
new string[] {"ENY","Columbia","FN32ca","42 15 N","73 35 W"},
new string[] {"ENY","Delaware","FN22gq","42 23 N","74 42 W"},
new string[] {"ENY","Essex","FN34ia","44 13 N","73 55 W"},
new string[] {"ENY","Franklin","FN34ce","44 35 N","74 12 W"},
new string[] {"ENY","Fulton","FN22uc","43 10 N","74 22 W"},
new string[] {"ENY","Greene","FN32ct","42 15 N","74 13 W"},
new string[] {"ENY","Hamilton","FN33jr","43 23 N","74 19 W"},
new string[] {"ENY","Herkimer","FN23mk","43 25 N","74 58 W"},
new string[] {"ENY","Montgomery","FN32ht","42 58 N","74 23 W"},
new string[] {"ENY","Otsego","FN12rx","42 38 N","75 00 W"},
new string[] {"ENY","Rensselaer","FN32fd","42 35 N","73 35 W"},
new string[] {"ENY","Saratoga","FN33ac","43 06 N","73 50 W"},
new string[] {"ENY","Schenectady","FN32fj","42 47 N","74 00 W"},
new string[] {"ENY","Schoharie","FN22so","42 35 N","74 26 W"},
new string[] {"ENY","Warren","FN33bn","43 34 N","73 50 W"},
new string[] {"ENY","Washington","FN44ac","43 40 N","73 20 W"},
new string[] {"GH","Broome","FN12tx","42 08 N","75 49 W"},
new string[] {"GH","Cayuga","FN13lc","42 45 N","76 35 W"},
new string[] {"GH","Chemung","FN12fj","42 02 N","76 51 W"},
new string[] {"GH","Chenango","FN12qt","42 35 N","75 45 W"},
new string[] {"GH","Cortland","FN13pt","42 35 N","76 10 W"},
new string[] {"GH","Madison","FN13je","43 04 N","75 48 W"},
new string[] {"GH","Oneida","FN13dt","43 18 N","75 25 W"},
new string[] {"GH","Onondago","FN13ic","43 03 N","76 10 W"},
new string[] {"GH","Ontario","FN03nf","42 48 N","77 20 W"},
new string[] {"GH","Schuyler","FN12hg","42 20 N","76 52 W"},
new string[] {"GH","Seneca","FN13dx","42 55 N","76 55 W"},
new string[] {"GH","Steuben","FN12fw","42 18 N","77 23 W"},
new string[] {"GH","Tioga","FN12ev","42 10 N","76 40 W"},
new string[] {"GH","Tompkins","FN12hw","42 35 N","76 30 W"},
new string[] {"GH","Wayne","FN13mv","43 00 N","77 00 W"},
new string[] {"GH","Yates","FN03mj","43 36 N","77 00 W"},
new string[] {"LI","Nassau","FN20ub","40 43 N","73 25 W"},
new string[] {"LI","Suffolk","FN20tm","40 50 N","72 55 W"},
new string[] {"NLI","Duchess","FN31po","41 53 N","73 52 W"},
new string[] {"NLI","Greene","FN32ct","42 15 N","74 13 W"},
new string[] {"NLI","Orange","FN21ie","41 22 N","74 20 W"},
new string[] {"NLI","Putnam","FN31ac","41 25 N","73 40 W"},
new string[] {"NLI","Rockland","FN31cb","41 10 N","74 00 W"},
new string[] {"NLI","Sullivan","FN21em","41 43 N","74 45 W"},
new string[] {"NLI","Ulster","FN21ts","42 01 N","74 06 W"},
new string[] {"NLI","Westchester","FN31eb","41 13 N","73 47 W"},
new string[] {"WLI","Albany","FN22db","42 43 N","73 48 W"},
new string[] {"WLI","Fulton","FN22uc","43 10 N","74 22 W"},
new string[] {"WLI","Herkimer","FN23mk","43 25 N","74 58 W"},
new string[] {"WLI","Montgomery","FN32ht","42 58 N","74 23 W"},
new string[] {"WLI","Osego","FN12rx","42 38 N","75 00 W"},
new string[] {"WLI","Rensselaer","FN32fd","42 35 N","73 35 W"},
new string[] {"WLI","Saratoga","FN33ac","43 06 N","73 50 W"},
new string[] {"WLI","Schenectady","FN32fj","42 47 N","74 00 W"},
new string[] {"WLI","Schoharie","FN22so","42 35 N","74 26 W"},
 #endregion
        };

        /// <summary>
        /// Reads column 0 of the chosen row. Valid indexes run from 0 to 60, and anything outside
        /// that range makes the array access throw IndexOutOfRangeException. For example, 0 returns
        /// "WNY" and 60 returns "WLI".
        /// </summary>
        internal static string ArrlSection(int index) { return data[index][0]; }
        /// <summary>
        /// Reads column 1. Index 0 gives "Allegany" and index 8 gives "Albany".
        /// </summary>
        internal static string County(int index) { return data[index][1]; }
        /// <summary>
        /// Reads column 2, a six-character string returned as stored, such as "FN12cp" for index 0.
        /// </summary>
        internal static string Grid(int index) { return data[index][2]; }
        /// <summary>
        /// Reads column 3, the latitude as degrees, minutes and a hemisphere letter separated by
        /// spaces, for example "42 05 N" for index 0.
        /// </summary>
        internal static string Lat(int index) { return data[index][3]; }
        /// <summary>
        /// Reads column 4, the longitude in the same layout, for example "78 30 W" for index 0.
        /// </summary>
        internal static string Lon(int index) { return data[index][4]; }
    }
}

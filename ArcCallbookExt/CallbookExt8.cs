/*
 * A fixed table of 43 rows, each holding five strings, with one accessor per column that takes a
 * row index and returns that column's value exactly as stored. Reading a whole row means passing
 * the same index to each accessor. No parsing or conversion happens, so the number-like columns
 * come back as text.
 */
namespace ArcCallbookExt
{
    /// <summary>
    /// 本クラスは、汎用コールブック拡張対応DLLを実現する為の関数群を提供する。
    /// </summary>
    sealed class CallbookExt8
    {
        /// <summary>
        /// Row index is position in this array, so the row whose second column is "100001ss" is
        /// index 0 and "100043ss" is index 42. Every row keeps the same column order 0 to 4, and
        /// each accessor below reads one fixed position, so reordering columns changes what every
        /// accessor returns.
        /// </summary>
        private static readonly string[][] data = new string[][] {
            new string[] {"06","100001ss","GC31qb58te","34.221441","134.057142"},
            new string[] {"06","100002ms","GC31sb51hj","34.150635","134.114994"},
            new string[] {"06","100003ow","GC31na42sc","34.287556","134.048144"},
            new string[] {"06","100004ts","GC31qb76ti","34.203070","134.066907"},
            new string[] {"06","100005ao","GC31pb33na","34.051810","134.062388"},
            new string[] {"06","100006ko","GC31qb27jp","34.126169","134.067157"},
            new string[] {"06","100007ss","GC31rb53rj","34.145946","134.138217"},
            new string[] {"06","100008ss","GC31qb71rf","34.193768","134.066077"},
            new string[] {"06","100009na","GC31qb17pt","34.113360","134.055044"},
            new string[] {"06","100010ss","GC31qb25qt","34.124208","134.052742"},
            new string[] {"06","100011ss","GC31tb44ff","34.122064","134.243100"},
            new string[] {"06","100012ss","GC31tb55hg","34.142293","134.246013"},
            new string[] {"06","100013ss","GC31pb65wd","34.075402","134.076095"},
            new string[] {"06","100014ss","GC31pb46wi","34.056339","134.072404"},
            new string[] {"06","100015ss","GC31pb50mq","34.057306","134.090592"},
            new string[] {"06","100016ss","GC31pb41ks","34.053399","134.076114"},
            new string[] {"06","100017ms","GC31rb16sc","34.102889","134.131781"},
            new string[] {"06","100018ew","GC31ra59kr","34.094350","134.096679"},
            new string[] {"06","100019ms","GC31hu29ao","33.155540","134.023315"},
            new string[] {"06","100020ss","GC31ti02id","33.001841","134.229222"},
            new string[] {"06","100021ss","GC31nb82hd","34.036539","134.035763"},
            new string[] {"06","100022ss","GC31pb33nb","34.051811","134.062543"},
            new string[] {"06","100023ss","GC31pb35ap","34.055332","134.061970"},
            new string[] {"06","100024ss","GC31pb44be","34.054654","134.075396"},
            new string[] {"06","100025ss","GC31pb22ik","34.041710","134.056679"},
            new string[] {"06","100026ss","GC31pb35ck","34.054712","134.061808"},
            new string[] {"06","100027ss","GC31ra67kc","34.101242","134.092619"},
            new string[] {"06","100028mw","GC31pb22ml","34.043009","134.053784"},
            new string[] {"06","100029ms","GC31sb51hj","34.150240","134.114991"},
            new string[] {"06","100030ss","GC31sb52hk","34.151568","134.116885"},
            new string[] {"06","100031ss","GC31rb16qc","34.105298","134.129950"},
            new string[] {"06","100032ss","GC31rb20sj","34.110836","134.136819"},
            new string[] {"06","100033ss","GC31qb27jp","34.126172","134.067156"},
            new string[] {"06","100034ss","GC31ra21kk","34.129575","134.087436"},
            new string[] {"06","100035ss","GC31qb32gd","34.140057","134.059047"},
            new string[] {"06","100036ss","GC31sb55gb","34.142891","134.113159"},
            new string[] {"06","100037ok","GC31na72sm","34.255364","134.036004"},
            new string[] {"06","100038qs","GC31xa06hf","34.278945","134.186719"},
            new string[] {"06","100039mg","GC31rb06hf","34.084126","134.126470"},
            new string[] {"06","100040ws","GC31ra58oq","34.099094","134.089711"},
            new string[] {"06","100041mw","GC31rb07ac","34.081754","134.125632"},
            new string[] {"06","100042ss","GC31qb62xo","34.181256","134.055239"},
            new string[] {"06","100043ss","GC31vb97pc","34.203370","134.220295"},
        };

        /// <summary>
        /// Returns column 0, which is "06" in every row. Valid indices are 0 to 42. A negative or
        /// larger index makes the array access throw IndexOutOfRangeException, and no accessor
        /// checks the range first.
        /// </summary>
        internal static string ArrlSection(int index)
        {
            return data[index][0];
        }

        /// <summary>
        /// Returns column 1 of the row; for example, index 2 yields "100003ow".
        /// </summary>
        internal static string County(int index)
        {
            return data[index][1];
        }

        /// <summary>
        /// Returns column 2. Values need not be unique: indices 1 and 28 both yield "GC31sb51hj",
        /// so this column cannot be used to find a single row.
        /// </summary>
        internal static string Grid(int index)
        {
            return data[index][2];
        }

        /// <summary>
        /// Returns column 3 as the stored text, for example "34.221441" for index 0. Any conversion
        /// to a number, and its culture-dependent decimal separator handling, is left to the
        /// caller.
        /// </summary>
        internal static string Lat(int index)
        {
            return data[index][3];
        }

        /// <summary>
        /// Returns column 4 as text in the same way; for example, index 0 yields "134.057142".
        /// </summary>
        internal static string Lon(int index)
        {
            return data[index][4];
        }
    }
}

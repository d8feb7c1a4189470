/*
 * Holds a fixed table of county records for the WI, WV and WY section codes and exposes it through
 * five accessors. Each accessor takes a row index and returns one string column of that row.
 * Callers pick a row once and pass the same index to whichever accessors they need, so an index
 * found through one column is valid for all five. Nothing is parsed, trimmed or cached: every
 * value comes back exactly as written in the table. The field is static and readonly, so all calls
 * share the same rows and no setup or call order is needed.
 */
namespace ArcCallbookExt
{
    sealed partial class CallbookExt2
    {
        /// <summary>
        /// Each row is {section code, county name, grid locator, latitude, longitude}, all kept as
        /// strings; the accessors below read these columns by fixed position, so changing the
        /// column order breaks every caller. Row positions are the public key, so inserting,
        /// removing or reordering rows shifts the meaning of every later index. A county name can
        /// stand under more than one section code, as WOOD does under WI and WV. The grid column
        /// can be empty, as in the WI MARQUETTE row, so callers must handle "" as well as a
        /// four-character locator. Longitudes are
        /// stored without a sign, for example "87.9515", so any conversion to a signed coordinate
        /// has to add the sign itself.
        /// </summary>
        private static readonly string[][] data = {
            new[]{"WI", "KEWAUNEE", "EN54", "43.8385"   ,"87.9515"},
            new[]{"WI", "KENOSHA", "EN72", "42.5851"   ,"87.8597"},
            new[]{"WI", "LA CROSSE", "EN33", "43.8146"   ,"91.2481"},
            new[]{"WI", "LAFAYETTE", "EM51", "42.6750"   ,"90.1468"},
            new[]{"WI", "LANGLADE", "EN55", "45.3387"   ,"89.0029"},
            new[]{"WI", "LINCOLN", "EN55", "45.2437"   ,"89.5003"},
            new[]{"WI", "MANITOWOC", "EN54", "44.0575"   ,"87.6501"},
            new[]{"WI", "MARATHON", "EN54", "44.9728"   ,"89.6362"},
            new[]{"WI", "MARINETTE", "EN54", "45.2237"   ,"88.0334"},
            new[]{"WI", "MARQUETTE", "", "43.7612"   ,"89.2287"},
            new[]{"WI", "MENOMINEE", "EN54", "44.9015"   ,"88.6262"},
            new[]{"WI", "MILWAUKEE", "EN53", "43.0609"   ,"87.9675"},
            new[]{"WI", "MONROE", "EN43", "43.9438"   ,"90.5068"},
            new[]{"WI", "OCONTO", "EN54", "44.9237"   ,"88.3359"},
            new[]{"WI", "OUTAGAMIE", "EN54", "44.3861"   ,"88.5490"},
            new[]{"WI", "OZAUKEE", "EN53", "43.3797"   ,"88.0351"},
            new[]{"WI", "PEPIN", "EN34", "44.5991"   ,"92.1875"},
            new[]{"WI", "PIERCE", "EN34", "44.5944"   ,"92.4451"},
            new[]{"WI", "PORTAGE", "EN54", "44.4786"   ,"89.4943"},
            new[]{"WI", "PRICE", "EN45", "45.7170"   ,"90.3335"},
            new[]{"WI", "RACINE", "EN52", "42.7197"   ,"87.8168"},
            new[]{"WI", "RICHLAND", "EM43", "43.3566"   ,"90.7851"},
            new[]{"WI", "RUSK", "EN45", "45.5979"   ,"91.0990"},
            new[]{"WI", "SAINT CROIX", "EN34", "44.9526"   ,"92.3055"},
            new[]{"WI", "SAUK", "EN53", "43.3290"   ,"89.8046"},
            new[]{"WI", "SAWYER", "EN45", "45.9088"   ,"91.1157"},
            new[]{"WI", "SHAWANO", "EN54", "44.8386"   ,"88.8465"},
            new[]{"WI", "SHEBOYGAN", "EN54", "43.7638"   ,"87.9853"},
            new[]{"WI", "TAYLOR", "EN55", "45.2289"   ,"90.4112"},
            new[]{"WI", "TREMPEALEAU", "EN44", "44.3433"   ,"91.4857"},
            new[]{"WI", "VERNON", "EN43", "43.6555"   ,"90.9034"},
            new[]{"WI", "VILAS", "EN55", "45.9683"   ,"89.6471"},
            new[]{"WI", "WALWORTH", "EN62", "42.6800"   ,"88.5434"},
            new[]{"WI", "WASHBURN", "EN35", "46.0067"   ,"91.6784"},
            new[]{"WI", "WASHINGTON", "EN53", "43.4640"   ,"88.2284"},
            new[]{"WI", "WAUKESHA", "EN53", "43.0034"   ,"88.3728"},
            new[]{"WI", "WAUPACA", "EN54", "44.4570"   ,"88.9071"},
            new[]{"WI", "WAUSHARA", "EN54", "44.2008"   ,"89.3530"},
            new[]{"WI", "WINNEBAGO", "EN54", "44.0150"   ,"88.5548"},
            new[]{"WI", "WOOD", "EN54", "44.4325"   ,"90.0087"},
            new[]{"WV", "BARBOUR", "EM97", "39.0464"   ,"80.0230"},
            new[]{"WV", "BERKELEY", "EM69", "39.4311"   ,"78.0194"},
            new[]{"WV", "BOONE", "EM98", "38.0230"   ,"81.6729"},
            new[]{"WV", "BRAXTON", "EM98", "38.5521"   ,"80.7891"},
            new[]{"WV", "BROOKE", "EM90", "40.2244"   ,"80.5951"},
            new[]{"WV", "CABELL", "EM88", "38.3853"   ,"82.3201"},
            new[]{"WV", "CALHOUN", "EM98", "38.9935"   ,"81.3351"},
            new[]{"WV", "CLAY", "EM98", "38.3046"   ,"81.0979"},
            new[]{"WV", "DODDRIDGE", "EM98", "39.3566"   ,"80.6965"},
            new[]{"WV", "FAYETTE", "EM98", "38.0601"   ,"81.1245"},
            new[]{"WV", "HANCOCK", "EM90", "40.5971"   ,"80.5689"},
            new[]{"WV", "HARDY", "EM98", "39.0566"   ,"78.9177"},
            new[]{"WV", "HARRISON", "EM99", "39.2814"   ,"80.4310"},
            new[]{"WV", "JACKSON", "EM98", "38.8463"   ,"81.7367"},
            new[]{"WV", "JEFFERSON", "FM29", "39.4096"   ,"77.8374"},
            new[]{"WV", "KANAWHA", "EM98", "38.3520"   ,"81.5768"},
            new[]{"WV", "LEWIS", "EM99", "39.0350"   ,"80.4374"},
            new[]{"WV", "LINCOLN", "EM98", "38.0370"   ,"82.0224"},
            new[]{"WV", "LOGAN", "EM97", "37.8841"   ,"81.8911"},
            new[]{"WV", "MARION", "EM99", "39.5111"   ,"80.3146"},
            new[]{"WV", "MARSHALL", "EM99", "39.9078"   ,"80.5703"},
            new[]{"WV", "MASON", "EM98", "38.9355"   ,"82.0946"},
            new[]{"WV", "MCDOWELL", "EM97", "37.4227"   ,"81.6340"},
            new[]{"WV", "MERCER", "EM97", "37.3484"   ,"81.1207"},
            new[]{"WV", "MINERAL", "EM89", "39.3619"   ,"78.8609"},
            new[]{"WV", "MINGO", "EM97", "37.7172"   ,"82.1389"},
            new[]{"WV", "MONONGALIA", "EM99", "39.7302"   ,"80.1279"},
            new[]{"WV", "MONROE", "EM97", "37.5734"   ,"80.6898"},
            new[]{"WV", "MORGAN", "EM89", "39.4745"   ,"78.2495"},
            new[]{"WV", "GILMER", "EM98", "38.9241"   ,"80.8570"},
            new[]{"WV", "GRANT", "FM09", "39.1050"   ,"79.1960"},
            new[]{"WV", "GREENBRIER", "EM97", "37.9470"   ,"80.4530"},
            new[]{"WV", "NICHOLAS", "EM98", "38.2732"   ,"80.9399"},
            new[]{"WV", "OHIO", "EM90", "40.1118"   ,"80.6876"},
            new[]{"WV", "PENDLETON", "EM88", "38.5628"   ,"79.3006"},
            new[]{"WV", "PLEASANTS", "EM99", "39.3754"   ,"81.1721"},
            new[]{"WV", "POCAHONTAS", "EM98", "38.2340"   ,"80.1028"},
            new[]{"WV", "PRESTON", "EM99", "39.5109"   ,"79.6372"},
            new[]{"WV", "PUTNAM", "EM98", "38.5328"   ,"81.8151"},
            new[]{"WV", "RALEIGH", "EM97", "37.7856"   ,"81.2571"},
            new[]{"WV", "RANDOLPH", "EM99", "38.6522"   ,"79.9513"},
            new[]{"WV", "RITCHIE", "EM98", "39.2928"   ,"80.7756"},
            new[]{"WV", "ROANE", "EM98", "38.7094"   ,"81.3815"},
            new[]{"WV", "SUMMERS", "EM97", "37.6924"   ,"80.8891"},
            new[]{"WV", "TAYLOR", "EM99", "39.3255"   ,"80.0347"},
            new[]{"WV", "TUCKER", "EM99", "39.1574"   ,"79.6814"},
            new[]{"WV", "TYLER", "EM99", "39.4596"   ,"80.8887"},
            new[]{"WV", "UPSHUR", "EM98", "38.9524"   ,"80.2960"},
            new[]{"WV", "WAYNE", "EM98", "38.1675"   ,"82.4218"},
            new[]{"WV", "WEBSTER", "EM98", "38.4609"   ,"80.4350"},
            new[]{"WV", "WETZEL", "EM99", "39.5278"   ,"80.6237"},
            new[]{"WV", "WIRT", "EM98", "39.0396"   ,"81.2783"},
            new[]{"WV", "WOOD", "EM99", "39.2894"   ,"81.5582"},
            new[]{"WV", "WYOMING", "EM97", "37.5510"   ,"81.5769"},
            new[]{"WY", "ALBANY", "DN71", "41.3777"   ,"105.9614"},
            new[]{"WY", "BIG HORN", "DN94", "44.3761"   ,"107.8879"},
            new[]{"WY", "CAMPBELL", "DN94", "44.3817"   ,"105.7669"},
            new[]{"WY", "CARBON", "DN71", "41.3083"   ,"106.7677"},
            new[]{"WY", "CONVERSE", "DN93", "43.1005"   ,"105.2098"},
            new[]{"WY", "CROOK", "DN93", "44.3369"   ,"104.5683"},
            new[]{"WY", "FREMONT", "DN83", "43.0987"   ,"108.6252"},
            new[]{"WY", "GOSHEN", "DN62", "42.2418"   ,"104.3604"},
            new[]{"WY", "HOT SPRINGS", "DN83", "43.8123"   ,"108.2298"},
            new[]{"WY", "JOHNSON", "DN94", "44.2999"   ,"106.9008"},
            new[]{"WY", "LARAMIE", "DN61", "41.4809"   ,"104.7416"},
            new[]{"WY", "LINCOLN", "DN70", "42.5416"   ,"110.7144"},
            new[]{"WY", "NATRONA", "DN82", "42.7427"   ,"106.6654"},
            new[]{"WY", "NIOBRARA", "DN83", "43.0076"   ,"104.3727"},
            new[]{"WY", "PARK", "DN94", "44.0117"   ,"108.9587"},
            new[]{"WY", "PLATTE", "DN72", "42.2478"   ,"105.0537"},
            new[]{"WY", "SHERIDAN", "DN94", "44.9060"   ,"107.0737"},
            new[]{"WY", "SWEETWATER", "DN80", "41.6851"   ,"108.3075"},
            new[]{"WY", "TETON", "DN53", "43.8543"   ,"109.9821"},
            new[]{"WY", "UINTA", "DN70", "41.3250"   ,"110.5442"},
            new[]{"WY", "WASHAKIE", "DN94", "44.1181"   ,"107.7161"},
            new[]{"WY", "WESTON", "DN93", "43.9698"   ,"104.6311"}
        };
        /// <summary>
        /// Returns column 0, the section code. Rows are grouped by code in the order WI, WV, WY:
        /// indices 0 to 39 give "WI", 40 to 93 give "WV" and 94 to 115 give "WY". For example,
        /// ArrlSection(40) returns "WV" for the BARBOUR row. There is no bounds check, so an index
        /// below 0 or above 115 throws IndexOutOfRangeException from the array access.
        /// </summary>
        internal static string ArrlSection(int index)
        {
            // Reads data[index] and then a fixed column. Every row must therefore keep all five
            // strings, even when a value is empty as in the grid column; otherwise the accessors
            // for the higher columns throw on that row.
            return data[index][0];
        }
        /// <summary>
        /// Returns column 1, the upper-case county name. Names repeat across sections: County(39)
        /// and County(93) both return "WOOD". A name identifies a county only together with
        /// ArrlSection at the same index. Within a section the rows are not strictly alphabetical,
        /// since GILMER at index 69 follows MORGAN at 68, so a search by name has to scan rather
        /// than bisect.
        /// </summary>
        internal static string County(int index)
        {
            return data[index][1];
        }
        /// <summary>
        /// Returns column 2 unchanged. The locator is a literal value stored beside the
        /// coordinates, not computed from them, so editing a row's latitude or longitude does not
        /// change the grid it reports.
        /// </summary>
        internal static string Grid(int index)
        {
            return data[index][2];
        }
        /// <summary>
        /// Returns column 3, the latitude as a string with four fractional digits and a '.'
        /// separator, such as Lat(0) returning "43.8385" for KEWAUNEE. Every latitude in the table
        /// lies between 37 and 47 and carries no sign. Conversion to a number is left to the
        /// caller, and parsing under a culture that uses a comma as the decimal separator would
        /// misread the value, so an invariant-culture parse keeps it intact.
        /// </summary>
        internal static string Lat(int index)
        {
            return data[index][3];
        }
        /// <summary>
        /// Returns column 4, the unsigned longitude. Lon(94) returns "105.9614" for WY ALBANY,
        /// which has three integer digits where the WI and WV rows have two, so code reading this
        /// value must not assume a fixed string width or slice it by position.
        /// </summary>
        internal static string Lon(int index)
        {
            // Like the other accessors, this hands back the stored string itself; strings are
            // immutable, so a caller cannot alter the table through the returned value.
            return data[index][4];
        }
    }
}

/*
 * Turns a cty code and a state string into a grouping label. K, KH6 or KL with a listed state
 * gives "US: XX", VE with a listed province gives "Canada: XX", and any other input returns the
 * caller's fallback unchanged.
 */
namespace ArcServer.ArcForms
{
    using System.Collections.Generic;

    internal static class ConnectionRegionGroup
    {
        /// <summary>
        /// Both sets compare ordinally, so they only match the upper-cased, trimmed value that Key
        /// builds.
        /// </summary>
        private static readonly HashSet<string> States = new HashSet<string>("AL AK AZ AR CA CO CT DE DC FL GA HI ID IL IN IA KS KY LA ME MD MA MI MN MS MO MT NE NV NH NJ NM NY NC ND OH OK OR PA RI SC SD TN TX UT VT VA WA WV WI WY".Split(' '), System.StringComparer.Ordinal);
        private static readonly HashSet<string> Provinces = new HashSet<string>("AB BC MB NB NL NS NT NU ON PE QC SK YT".Split(' '), System.StringComparer.Ordinal);

        internal static string Key(string cty, string state, string fallback)
        {
            // Null becomes empty, and " ny " becomes "NY", so case and outer spaces don't matter;
            // an empty value never matches either set.
            var value = (state ?? "").Trim().ToUpperInvariant();

            if ((cty == "K" || cty == "KH6" || cty == "KL") && States.Contains(value))
                return "US: " + value;

            if (cty == "VE" && Provinces.Contains(value))
                return "Canada: " + value;

            return fallback;
        }
    }
}

/*
 * Rewrites each frequency range in a filter into a pair of comparisons, and leaves tokens of kind
 * Text, Date and Name exactly as written. Expand splits the filter with FilterText.Tokenize and
 * gathers the other tokens into runs. It hands each run to ExpandPlain, whose regex replacement
 * builds the bounds.
 */
using System.Text.RegularExpressions;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Frequency ranges in DX filters: "Freq=14000-14070" gives "(Freq>=14000 AND Freq&lt;=14070)"
    /// and "Freq&lt;&gt;14000-14070" gives "NOT (Freq>=14000 AND Freq&lt;=14070)". Frequencies are
    /// in kHz; the lower bound may come second. Quoted text is left alone.
    /// </summary>
    public static class FrequencyRangeFilter
    {
        /// <summary>
        /// The lookbehind keeps names such as "MyFreq" or "a.Freq" from matching. The lookahead
        /// makes each bound take its whole number, so "14000-14070.5" cannot stop at "14070".
        /// </summary>
        private static readonly Regex Range = new Regex(
            @"(?<![A-Za-z0-9_.])Freq\s*(?<op>=|==|<>|!=)\s*(?<low>\d+(?:\.\d+)?)\s*-\s*(?<high>\d+(?:\.\d+)?)(?![0-9.])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string Expand(string filter)
        {
            // Without a '-' no range can match, so the text is returned without tokenizing; null
            // becomes an empty string.
            if (string.IsNullOrEmpty(filter) || filter.IndexOf('-') < 0)
                return filter ?? string.Empty;
            var tokens = FilterText.Tokenize(filter);
            var result = new System.Text.StringBuilder(filter.Length + 16);
            var plain = new System.Text.StringBuilder();
            foreach (var token in tokens)
            {
                // These tokens end the current run, so a range never matches across one of them.
                if (token.Kind == FilterText.Kind.Text || token.Kind == FilterText.Kind.Date || token.Kind == FilterText.Kind.Name)
                {
                    result.Append(ExpandPlain(plain.ToString()));
                    plain.Clear();
                    result.Append(token.Text);
                }
                else
                    plain.Append(token.Text);
            }
            result.Append(ExpandPlain(plain.ToString()));
            return result.ToString();
        }

        private static string ExpandPlain(string text)
        {
            return Range.Replace(text, m =>
            {
                var low = double.Parse(m.Groups["low"].Value, System.Globalization.CultureInfo.InvariantCulture);
                var high = double.Parse(m.Groups["high"].Value, System.Globalization.CultureInfo.InvariantCulture);
                var lowText = m.Groups["low"].Value;
                var highText = m.Groups["high"].Value;
                // Bounds are compared numerically but copied as typed: "Freq<>14070-14000" gives
                // "NOT (Freq>=14000 AND Freq<=14070)".
                if (low > high)
                {
                    var swap = lowText;
                    lowText = highText;
                    highText = swap;
                }
                var range = "(Freq>=" + lowText + " AND Freq<=" + highText + ")";
                var op = m.Groups["op"].Value;
                return op == "<>" || op == "!=" ? "NOT " + range : range;
            });
        }
    }
}

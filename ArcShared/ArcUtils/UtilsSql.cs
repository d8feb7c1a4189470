using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Turns filter text typed by users into row-filter expressions and back into display text.
    /// </summary>
    public static class UtilsSql
    {
        private static readonly Regex LeadingWhere = new Regex(@"^\s*WHERE\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Words that are never bare text values.</summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AND", "OR", "NOT", "TRUE", "FALSE", "NULL", "IS", "IN", "LIKE"
        };

        /// <summary>
        /// Control characters are removed (a tab becomes a space), so stored text and filter text
        /// hold no line breaks or NUL bytes.
        /// </summary>
        public static string ScrubSql(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            var result = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '\t')
                    result.Append(' ');
                else if (!char.IsControl(c))
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Formats a filter as a row-filter expression: a leading WHERE is dropped, bare text
        /// values after a comparison or LIKE, and in IN lists, become quoted literals
        /// ("SpotterCont=NA" gives "SpotterCont='NA'", "Call IN (K1A, W1AW)" gives
        /// "Call IN ('K1A', 'W1AW')"), double-quoted values become single-quoted, and && || == !=
        /// become AND OR = &lt;&gt;. Numbers, True, False, Null, dates (#...#), [names] and function
        /// calls stay as written. With escapeTextValues an unclosed quoted value is closed, so an
        /// ad hoc query typed without its final quote still forms one safe literal; otherwise it
        /// throws FormatException.
        /// </summary>
        public static string FormatSqlFilter(this string sql, SqlFilterType type, bool escapeTextValues = false)
        {
            if (!Enum.IsDefined(typeof(SqlFilterType), type))
                throw new ArgumentOutOfRangeException("type");
            if (string.IsNullOrWhiteSpace(sql))
                return string.Empty;
            var tokens = FilterText.Tokenize(LeadingWhere.Replace(sql.Trim(), string.Empty));
            var inList = 0;
            var depth = 0;
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                switch (token.Kind)
                {
                    case FilterText.Kind.Open:
                        depth++;
                        if (FilterText.LastSignificant(tokens, i) != null && FilterText.LastSignificant(tokens, i).Is("IN") && inList == 0)
                            inList = depth;
                        break;
                    case FilterText.Kind.Close:
                        if (depth == inList)
                            inList = 0;
                        depth--;
                        break;
                    case FilterText.Kind.Operator:
                        if (token.Text == "&&" || token.Text == "||")
                        {
                            var before = i > 0 && tokens[i - 1].Kind != FilterText.Kind.Space ? " " : string.Empty;
                            var after = i + 1 < tokens.Count && tokens[i + 1].Kind != FilterText.Kind.Space ? " " : string.Empty;
                            token.Text = before + (token.Text == "&&" ? "AND" : "OR") + after;
                        }
                        else if (token.Text == "==") token.Text = "=";
                        else if (token.Text == "!=") token.Text = "<>";
                        break;
                    case FilterText.Kind.Text:
                        if (!token.Closed && !escapeTextValues)
                            throw new FormatException("Unclosed quoted value in filter.");
                        if (token.Text[0] != '`')
                            token.Text = FilterText.Quote(token.Value);
                        break;
                    case FilterText.Kind.Word:
                        if (IsBareValue(tokens, i, inList != 0))
                            token.Text = FilterText.Quote(token.Text);
                        break;
                }
            }
            return FilterText.Join(tokens).Trim();
        }

        /// <summary>
        /// A word is a text value when it follows a comparison or stands in an IN list, is no
        /// keyword, and does not open a function call.
        /// </summary>
        private static bool IsBareValue(List<FilterText.Token> tokens, int index, bool inList)
        {
            var word = tokens[index].Text;
            if (Keywords.Contains(word))
                return false;
            var next = FilterText.NextSignificant(tokens, index);
            if (next >= 0 && tokens[next].Kind == FilterText.Kind.Open)
                return false;
            if (inList)
                return true;
            return FilterText.IsComparison(FilterText.LastSignificant(tokens, index));
        }

        /// <summary>A stored filter for display; "(none)" when empty.</summary>
        public static string DisplaySqlFilter(string filter)
        {
            return string.IsNullOrWhiteSpace(filter) ? "(none)" : filter.Trim();
        }

        /// <summary>A stored DX filter for display; "(none)" when empty.</summary>
        public static string DisplayDxSqlFilter(string filter)
        {
            return DisplaySqlFilter(filter);
        }

        /// <summary>
        /// A stored DX filter as the command that sets it, ready to copy: "SET DX FILTER
        /// SpotterCont='NA'"; "No DX filter set." when empty.
        /// </summary>
        public static string DisplayDxFilterCommand(string filter)
        {
            return string.IsNullOrWhiteSpace(filter) ? "No DX filter set." : "SET DX FILTER " + filter.Trim();
        }
    }
}

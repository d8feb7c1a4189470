/*
 * Rewrites DX filter text before it is formatted. One method replaces the user-call placeholder
 * with the callsign. Another expands bracketed value lists that follow a field and an equality or
 * inequality operator into OR groups. That expansion scans the text one character at a time and
 * copies quoted runs verbatim. At each '[' it decides between a value list and a column name by
 * matching ListHead against the output built so far. SplitList and Add break a list's contents
 * into trimmed, non-empty values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Shorthands of DX filter text expanded before the filter is formatted.
    /// </summary>
    public static class UtilsMacros
    {
        public const string UserCallMacro = "{USERCALL}";

        /// <summary>
        /// Anchored to the end of the output so far, so it only matches a field and operator
        /// standing directly before the '['; the match's Index marks where the rewritten group
        /// starts.
        /// </summary>
        private static readonly Regex ListHead = new Regex(
            @"(?<field>[A-Za-z_][A-Za-z0-9_.]*)\s*(?<op>=|==|<>|!=)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Replaces {USERCALL} (any case) with the user's callsign.
        /// </summary>
        public static string ExpandDxFilterMacros(string filter, string call)
        {
            if (string.IsNullOrEmpty(filter))
                return filter ?? string.Empty;
            // The macro is escaped so its braces match literally, and the callsign is trimmed and
            // upper-cased; a null call simply removes the macro.
            return Regex.Replace(filter, Regex.Escape(UserCallMacro), (call ?? string.Empty).Trim().ToUpperInvariant(),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Without a user the text is returned unchanged; a {USERCALL} left in it matches no row.
        /// </summary>
        public static string ExpandDxFilterMacros(string filter)
        {
            return filter ?? string.Empty;
        }

        /// <summary>
        /// Expands value lists: "Cty=[K,VE]" gives "(Cty=K OR Cty=VE)" and "Cty&lt;&gt;[K,VE]"
        /// gives "NOT (Cty=K OR Cty=VE)". A bracket that does not follow a field and = or &lt;&gt;
        /// is a column name and stays. Quoted text is left alone.
        /// </summary>
        public static string ExpandRepeatableFilterMacros(string filter)
        {
            if (string.IsNullOrEmpty(filter) || filter.IndexOf('[') < 0)
                return filter ?? string.Empty;
            var output = new StringBuilder(filter.Length + 16);
            var i = 0;
            while (i < filter.Length)
            {
                var c = filter[i];
                if (c == '\'' || c == '"' || c == '`')
                {
                    var end = i + 1;
                    while (end < filter.Length)
                    {
                        if (filter[end] == c)
                        {
                            // A doubled single or double quote is an escaped quote inside the
                            // value, so scanning goes on; backticks have no such escape.
                            if (c != '`' && end + 1 < filter.Length && filter[end + 1] == c) { end += 2; continue; }
                            break;
                        }
                        end++;
                    }
                    // Takes in the closing quote; an unclosed quote copies everything to the end
                    // of the text.
                    end = Math.Min(end + 1, filter.Length);
                    output.Append(filter, i, end - i);
                    i = end;
                    continue;
                }
                if (c == '[')
                {
                    var close = filter.IndexOf(']', i + 1);
                    var head = ListHead.Match(output.ToString());
                    if (close > i && head.Success)
                    {
                        var values = SplitList(filter.Substring(i + 1, close - i - 1));
                        if (values.Count == 0)
                            throw new FormatException("Empty value list after " + head.Groups["field"].Value + ".");
                        var field = head.Groups["field"].Value;
                        // Both = and == give equality, and each term is always written with a
                        // single =.
                        var negate = head.Groups["op"].Value == "<>" || head.Groups["op"].Value == "!=";
                        var terms = new List<string>();
                        foreach (var value in values)
                            terms.Add(field + "=" + value);
                        // Cutting the output back to head.Index drops the field and operator
                        // already copied. For example, "Band=20 AND Cty<>[K,VE]" becomes "Band=20
                        // AND NOT (Cty=K OR Cty=VE)".
                        output.Length = head.Index;
                        output.Append(negate ? "NOT (" : "(").Append(string.Join(" OR ", terms)).Append(')');
                        i = close + 1;
                        continue;
                    }
                    // A column name such as [Call]; backslash escapes the next character.
                    var nameEnd = i + 1;
                    while (nameEnd < filter.Length && filter[nameEnd] != ']')
                    {
                        // The extra step past a backslash means an escaped ']' does not end the
                        // name.
                        if (filter[nameEnd] == '\\' && nameEnd + 1 < filter.Length) nameEnd++;
                        nameEnd++;
                    }
                    // Keeps the closing ']' or stops at the end when the bracket is never closed.
                    nameEnd = Math.Min(nameEnd + 1, filter.Length);
                    output.Append(filter, i, nameEnd - i);
                    i = nameEnd;
                    continue;
                }
                output.Append(c);
                i++;
            }
            return output.ToString();
        }

        /// <summary>Comma-separated values, trimmed; commas inside quotes don't split.</summary>
        private static List<string> SplitList(string text)
        {
            var values = new List<string>();
            var current = new StringBuilder();
            // '\0' means outside quotes; inside them every character, commas included, joins the
            // current value until the same quote closes it.
            var quote = '\0';
            foreach (var c in text)
            {
                if (quote != '\0')
                {
                    current.Append(c);
                    if (c == quote) quote = '\0';
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    quote = c;
                    current.Append(c);
                }
                else if (c == ',')
                {
                    Add(values, current);
                }
                else
                    current.Append(c);
            }
            // Flushes the last value, so "K,,VE," gives two values; the blanks from the doubled
            // and trailing commas are dropped by Add.
            Add(values, current);
            return values;
        }

        private static void Add(List<string> values, StringBuilder current)
        {
            // The buffer is cleared before the emptiness check, so a blank value never carries
            // into the next one.
            var value = current.ToString().Trim();
            current.Clear();
            if (value.Length > 0)
                values.Add(value);
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Text helpers for command lines, node messages and stored fields.
    /// </summary>
    public static class UtilsString
    {
        private static readonly Regex Spaces = new Regex(@"[ \t]+", RegexOptions.CultureInvariant);
        private static readonly Regex SpacedComma = new Regex(@" ?, ?", RegexOptions.CultureInvariant);
        private static readonly Regex HopField = new Regex(@"\^H\d+\^?~?\s*$", RegexOptions.CultureInvariant);
        private static readonly Regex Email = new Regex(
            @"^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+$",
            RegexOptions.CultureInvariant);
        private static readonly Regex FirstValidTerm = new Regex(
            @"\bskimfirstvalid\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Filter fields that only CT1BOH skimmer processing fills; SKIMFIRSTVALID reads SkimValid.
        /// </summary>
        private static readonly string[] Ct1bohFields =
        {
            "SkimUnknown", "SkimValid", "SkimQsy", "SkimBusted", "SkimFreqQsy", "SkimCtyCnt", "SkimFirstValid"
        };

        /// <summary>
        /// Cuts a field to its storage width; null stays null.
        /// </summary>
        public static string ScrubLength(string value, int length)
        {
            if (value == null || value.Length <= length)
                return value;
            return value.Substring(0, length);
        }

        /// <summary>
        /// Runs of spaces and tabs become one space, spaces beside commas are dropped and the ends
        /// are trimmed: "20  CW\t14000" gives "20 CW 14000" and "VP8/H, JY" gives "VP8/H,JY".
        /// </summary>
        public static string ScrubSpaces(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;
            var single = Spaces.Replace(value, " ");
            return SpacedComma.Replace(single, ",").Trim();
        }

        /// <summary>
        /// Dupe keys ignore case and white space.
        /// </summary>
        public static string ScrubKey(this string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            var result = new StringBuilder(key.Length);
            foreach (var c in key)
            {
                if (!char.IsWhiteSpace(c) && !char.IsControl(c))
                    result.Append(char.ToUpperInvariant(c));
            }
            return result.ToString();
        }

        /// <summary>
        /// Leading and trailing commas are removed: ",JY,VP8/H," gives "JY,VP8/H".
        /// </summary>
        public static string RemoveStartAndEndCommas(string value)
        {
            return (value ?? string.Empty).Trim(',');
        }

        /// <summary>
        /// Removes the trailing hop field of a PC message, so "PC17^W1AW^K1TTT^H96^" and the same
        /// message with another hop count compare equal ("PC17^W1AW^K1TTT^").
        /// </summary>
        public static string StripHop(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return msg ?? string.Empty;
            return HopField.Replace(msg, "^");
        }

        /// <summary>
        /// The prompt line sent after each command: "W1AW de K1TTT 14-Dec-2026 0347Z >".
        /// </summary>
        public static string GetArcId(string call, string nodeCall)
        {
            return call + " de " + nodeCall + " "
                + DateTime.UtcNow.ToString("dd-MMM-yyyy HHmm", CultureInfo.InvariantCulture) + "Z >";
        }

        /// <summary>
        /// Replaces every SKIMFIRSTVALID term of a DX filter with the given text; words inside
        /// quoted values or bracketed names are left alone.
        /// </summary>
        public static string ReplaceDxFirstValidTerm(string expression, string replacement)
        {
            if (string.IsNullOrEmpty(expression))
                return expression;
            return OutsideLiterals(expression, part => FirstValidTerm.Replace(part, _ => replacement));
        }

        /// <summary>
        /// True when a DX filter names a field that only CT1BOH processing fills.
        /// </summary>
        public static bool DxFilterContainsCt1boh(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return false;
            var found = false;
            OutsideLiterals(filter, part =>
            {
                foreach (var field in Ct1bohFields)
                {
                    if (Regex.IsMatch(part, @"(?<![A-Za-z0-9_.])" + field + @"(?![A-Za-z0-9_])",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        found = true;
                }
                return part;
            });
            return found;
        }

        /// <summary>
        /// A remote node's login prompt ("login:", "call:", "Please enter your callsign").
        /// </summary>
        public static bool IsMsgRequestingLogin(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return false;
            var text = msg.Trim().ToLowerInvariant();
            return text.EndsWith("login:", StringComparison.Ordinal)
                || text.EndsWith("call:", StringComparison.Ordinal)
                || text.EndsWith("callsign:", StringComparison.Ordinal)
                || text.Contains("enter your call");
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || email.Length > 254)
                return false;
            return Email.IsMatch(email);
        }

        /// <summary>
        /// Applies backspace (BS) and delete (DEL) keys typed on a telnet line: each removes the
        /// character before it.
        /// </summary>
        public static string AdjustForBackspace(string msg)
        {
            if (string.IsNullOrEmpty(msg) || (msg.IndexOf('\b') < 0 && msg.IndexOf('\u007F') < 0))
                return msg;
            var result = new StringBuilder(msg.Length);
            foreach (var c in msg)
            {
                if (c == '\b' || c == '\u007F')
                {
                    if (result.Length > 0)
                        result.Length--;
                }
                else
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// The file name of a path written with either separator.
        /// </summary>
        public static string FileFromFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return string.Empty;
            var cut = filePath.LastIndexOfAny(new[] { '\\', '/', Path.DirectorySeparatorChar });
            return cut < 0 ? filePath : filePath.Substring(cut + 1);
        }

        /// <summary>
        /// Applies change to each stretch of text outside '...', "...", #...# and [...] regions
        /// and returns the joined result.
        /// </summary>
        private static string OutsideLiterals(string text, Func<string, string> change)
        {
            var result = new StringBuilder(text.Length);
            var plain = new StringBuilder();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == '\'' || c == '"' || c == '#' || c == '[')
                {
                    result.Append(change(plain.ToString()));
                    plain.Clear();
                    var close = c == '[' ? ']' : c;
                    var end = i + 1;
                    while (end < text.Length)
                    {
                        if (c == '[' && text[end] == '\\' && end + 1 < text.Length) { end += 2; continue; }
                        if (text[end] == close)
                        {
                            if ((c == '\'' || c == '"') && end + 1 < text.Length && text[end + 1] == close) { end += 2; continue; }
                            break;
                        }
                        end++;
                    }
                    end = Math.Min(end, text.Length - 1);
                    result.Append(text, i, end - i + 1);
                    i = end + 1;
                    continue;
                }
                plain.Append(c);
                i++;
            }
            result.Append(change(plain.ToString()));
            return result.ToString();
        }
    }
}

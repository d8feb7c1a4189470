using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Callsign checks and the normal forms used for logins, spots and callbook look-ups.
    /// </summary>
    public static class UtilsCallsign
    {
        /// <summary>
        /// One amateur call: a prefix of one to three letters or digits, a digit, then up to four
        /// letters or digits ending in a letter, e.g. W1AW, 3DA0RU, 4U1UN, E73A, GB100ABC.
        /// </summary>
        private const string CorePattern = "[A-Z0-9]{1,3}[0-9][A-Z0-9]{0,3}[A-Z]";

        /// <summary>
        /// A core call with an optional country prefix ("VP2V/W1AW"), an optional portable suffix
        /// ("W1AW/P", "W1AW/MM", "W1AW/4") and an optional numeric SSID ("W1AW-2").
        /// </summary>
        private static readonly Regex ValidCall = new Regex(
            "^(?:[A-Z0-9]{1,4}/)?" + CorePattern + "(?:/[A-Z0-9]{1,4})?(?:-[0-9]{1,2})?$",
            RegexOptions.CultureInvariant);

        private static readonly Regex CoreCall = new Regex("^" + CorePattern + "$", RegexOptions.CultureInvariant);

        /// <summary>Calls longer than this are refused whatever their form.</summary>
        private const int MaxCallLength = 20;

        public static bool IsValidCall(string call)
        {
            if (string.IsNullOrEmpty(call) || call.Length > MaxCallLength)
                return false;
            // A purely numeric text can't be a call even when the pattern lets it through.
            return ValidCall.IsMatch(call) && HasLetter(call);
        }

        /// <summary>
        /// True for a valid call or a text that normalises as a telnet user call.
        /// </summary>
        public static bool IsValidCallOrTelnetUserCall(this string call)
        {
            string normalized;
            return IsValidCall(call) || TryNormalizeTelnetUserCall(call, out normalized);
        }

        /// <summary>
        /// Normalises what a telnet user types at the callsign prompt: telnet control bytes are
        /// removed, the text is trimmed and upper-cased, and a numeric SSID loses its leading zeros
        /// ("G4ABC-07" gives "G4ABC-7"); SSID 0 is dropped ("G4ABC-0" gives "G4ABC"). Returns false,
        /// with call set to null, when the result is not a valid call.
        /// </summary>
        public static bool TryNormalizeTelnetUserCall(string raw, out string call)
        {
            call = null;
            if (raw == null)
                return false;
            var text = ScrubTelnetControlChars(raw).Trim().ToUpperInvariant();
            if (text.Length == 0 || text.Length > MaxCallLength)
                return false;
            var dash = text.LastIndexOf('-');
            var baseCall = text;
            var ssid = -1;
            if (dash >= 0)
            {
                var digits = text.Substring(dash + 1);
                if (digits.Length == 0 || digits.Length > 2 || !IsDigits(digits))
                    return false;
                baseCall = text.Substring(0, dash);
                ssid = int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (baseCall.IndexOf('-') >= 0 || !IsValidCall(baseCall))
                return false;
            call = ssid > 0 ? baseCall + "-" + ssid.ToString(System.Globalization.CultureInfo.InvariantCulture) : baseCall;
            return true;
        }

        /// <summary>
        /// Everything from the first '-' on is removed, so "W1AW-2" and "W1AW-#" give "W1AW".
        /// </summary>
        public static string GetNoSsidCall(string call)
        {
            if (string.IsNullOrEmpty(call))
                return call;
            var dash = call.IndexOf('-');
            return dash < 0 ? call : call.Substring(0, dash);
        }

        /// <summary>
        /// The home call a callbook knows: SSID, skimmer mark and portable prefix or suffix are
        /// removed, so "VP2V/W1AW-2" and "W1AW/P" both give "W1AW". Of several callsign-shaped
        /// parts the longest wins, the later one on a tie. Text that holds no valid core call is
        /// returned without its SSID.
        /// </summary>
        public static string GetTelnetUserCallbookCall(string call)
        {
            var noSsid = GetNoSsidCall((call ?? string.Empty).Trim().ToUpperInvariant());
            string best = null;
            foreach (var part in noSsid.Split('/'))
            {
                if (CoreCall.IsMatch(part) && HasLetter(part) && (best == null || part.Length >= best.Length))
                    best = part;
            }
            return best ?? noSsid;
        }

        /// <summary>
        /// The part of a callsign that decides its country: upper case, without SSID, and of a
        /// call with '/' the prefix part, so "DL/W1AW", "W1AW/DL" and "DL/W1AW/P" give "DL". Operating
        /// suffixes (P, M, MM, AM, QRP, A, B, BCN) and single call-area digits are dropped; of the
        /// parts left the shortest wins, the first on a tie.
        /// </summary>
        public static string CallsignNormalization(this string call)
        {
            var noSsid = GetNoSsidCall((call ?? string.Empty).Trim().ToUpperInvariant());
            string best = null;
            foreach (var part in noSsid.Split('/'))
            {
                if (part.Length == 0 || System.Array.IndexOf(OperatingSuffixes, part) >= 0 || (part.Length == 1 && char.IsDigit(part[0])))
                    continue;
                if (best == null || part.Length < best.Length)
                    best = part;
            }
            return best ?? noSsid;
        }

        private static readonly string[] OperatingSuffixes = { "P", "M", "MM", "AM", "QRP", "A", "B", "BCN" };

        /// <summary>
        /// The callbook call of a spotter; the same reduction as for a telnet user.
        /// </summary>
        public static string GetCallbookSpotterCall(string spotter)
        {
            return GetTelnetUserCallbookCall(spotter);
        }

        /// <summary>
        /// Skimmer spotters end in "-#" ("W1AW-#", "W1AW-2-#"). Gives the call without the mark
        /// and without SSID when the rest is a valid call; otherwise false with baseCall null.
        /// </summary>
        public static bool TryGetSkimmerBaseCall(string spotter, out string baseCall)
        {
            baseCall = null;
            if (string.IsNullOrEmpty(spotter))
                return false;
            var text = spotter.Trim().ToUpperInvariant();
            if (!text.EndsWith("-#", StringComparison.Ordinal))
                return false;
            text = text.Substring(0, text.Length - 2);
            if (text.IndexOf('#') >= 0 || !IsValidCall(text))
                return false;
            baseCall = GetNoSsidCall(text);
            return true;
        }

        /// <summary>
        /// Removes telnet negotiation sequences (IAC commands, with their option byte and any
        /// sub-negotiation) and every other control or non-ASCII character.
        /// </summary>
        public static string ScrubTelnetControlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            var result = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Callers may have upper-cased the line already, which turns IAC (0xFF) into
                // U+0178 and the command bytes into their capital forms; both spellings are read.
                if ((c == '\u00FF' || c == '\u0178') && i + 1 < text.Length)
                {
                    var command = char.ToLowerInvariant(text[i + 1]);
                    if (command >= '\u00FB' && command <= '\u00FE')
                        i += 2; // WILL, WONT, DO, DONT and their option byte
                    else if (command == '\u00FA')
                    {
                        // Sub-negotiation runs to IAC SE.
                        var end = i + 2;
                        while (end + 1 < text.Length && !((text[end] == '\u00FF' || text[end] == '\u0178')
                            && char.ToLowerInvariant(text[end + 1]) == '\u00F0'))
                            end++;
                        i = end + 1;
                    }
                    else
                        i += 1;
                    continue;
                }
                if (c >= ' ' && c < '\u007F')
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// True for a first line that is no callsign attempt at all: an HTTP request, an SSH or
        /// TLS/RDP handshake, or a line holding markup or binary bytes.
        /// </summary>
        public static bool IsWebBrowserOrJunk(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            var text = line.ToUpperInvariant();
            foreach (var method in new[] { "GET ", "POST ", "HEAD ", "PUT ", "DELETE ", "OPTIONS ", "CONNECT ", "TRACE ", "PATCH " })
            {
                if (text.StartsWith(method, StringComparison.Ordinal))
                    return true;
            }
            if (text.StartsWith("SSH-", StringComparison.Ordinal) || text.Contains("HTTP/1.") || text.Contains("HTTP/2")
                || text.StartsWith("USER-AGENT:", StringComparison.Ordinal) || text.StartsWith("HOST:", StringComparison.Ordinal))
                return true;
            // TLS records start with 0x16 0x03, RDP with 0x03 0x00.
            if (text[0] == '\u0016' || text[0] == '\u0003')
                return true;
            return text.IndexOfAny(new[] { '<', '>', '{', '}', '\0' }) >= 0;
        }

        private static bool HasLetter(string text)
        {
            foreach (var c in text)
            {
                if (c >= 'A' && c <= 'Z')
                    return true;
            }
            return false;
        }

        private static bool IsDigits(string text)
        {
            foreach (var c in text)
            {
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }
    }
}

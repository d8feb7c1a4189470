/*
 * Holds the security monitor's saved view preferences and the helpers behind its grids, plus a
 * small text formatter. SecurityMonitorView filters and sorts row arrays, detects unchanged
 * refreshes, builds row keys and detail, clipboard and log-search text, and picks block targets.
 * Most of these helpers read properties by name through TypeDescriptor, so they work on any row
 * type that exposes matching property names. Read and Save round-trip SecurityMonitorPreference as
 * XML, and Read clamps every loaded value back into the ranges the view accepts. MessageFormatting
 * wraps text at spaces and centers lines, optionally inside an ASCII box, and throws instead of
 * truncating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using ArcEngine.ArcObjs;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// One saved grid column, serialized as part of SecurityMonitorPreference; Read drops any
    /// column whose Width falls outside 30 to 4000.
    /// </summary>
    public sealed class SecurityColumnPreference
    {
        /// <summary>Name.</summary>
        public string Name;
        /// <summary>Width.</summary>
        public int Width;
        /// <summary>Order.</summary>
        public int Order;
        /// <summary>Visible.</summary>
        public bool Visible = true;
    }
    /// <summary>
    /// Saved layout of one grid; Read keeps at most four grids and at most 32 columns in each.
    /// </summary>
    public sealed class SecurityGridPreference
    {
        /// <summary>Name.</summary>
        public string Name;
        /// <summary>Sort column.</summary>
        public string SortColumn;
        /// <summary>Descending.</summary>
        public bool Descending;
        /// <summary>Columns.</summary>
        public List<SecurityColumnPreference> Columns = new List<SecurityColumnPreference>();
    }
    /// <summary>
    /// Root of the preference XML; Read discards the whole file unless Version is 1, and resets
    /// Filter and Action unless they appear in Filters and Actions.
    /// </summary>
    public sealed class SecurityMonitorPreference
    {
        /// <summary>Hide observed senders.</summary>
        public bool HideObservedSenders;
        /// <summary>Version.</summary>
        public int Version = 1;
        /// <summary>Filter.</summary>
        public string Filter = "All";
        /// <summary>Action.</summary>
        public string Action = "All";
        /// <summary>Protection.</summary>
        public string Protection = "";
        /// <summary>Grids.</summary>
        public List<SecurityGridPreference> Grids = new List<SecurityGridPreference>();
    }
    internal static class SecurityMonitorView
    {
        /// <summary>
        /// Read validates saved values against these arrays, and Filter compares against the same
        /// literal strings, so a renamed entry must change in both places.
        /// </summary>
        internal static readonly string[] Filters = new string[] { "All", "Local connection/login activity", "Spot checks" };
        internal static readonly string[] Actions = new string[] { "All", "Observed", "Enforced" };

        /// <summary>
        /// Known property names map to fixed titles; any other name is split at lower-to-upper case
        /// boundaries, so "TargetKind" becomes "Target Kind" and "CreatedBy" becomes "Created By".
        /// </summary>
        internal static string ColumnTitle(string name)
        {
            switch (name)
            {
                case "LastUtc": return "Last event (UTC)";
                case "Observed": return "Observed events";
                case "Enforced": return "Enforced events";
                case "Caller": return "Callsign";
                case "Origin": return "Origin";
                case "Via": return "Received via";
                case "Ip": return "IP address";
                case "Provenance": return "IP source";
                case "Identity": return "Tracking identity";
                case "RetrySeconds": return "Retry delay (s)";
                case "Decisions": return "Decisions";
                case "Mode": return "Protection mode";
                case "EscalationMode": return "Escalation mode";
                case "ProposedRetrySeconds": return "Proposed delay (s)";
                case "Address": return "IP address";
                case "ExpiresUtc": return "Expires (UTC)";
                case "CooldownEpisodes": return "Cooldown episodes";
                case "RejectedLogins": return "Logins rejected";
                case "DeniedConnections": return "Connections denied";
                default: return Regex.Replace(name, "([a-z0-9])([A-Z])", "$1 $2");
            }
        }

        /// <summary>
        /// A row counts as local if its protection is a connection or login category or its IP was
        /// taken from a socket. "Spot probation" and "Registration" also satisfy IsSpot, so those
        /// rows appear under both filters.
        /// </summary>
        internal static bool IsLocal(SecurityEventRow row)
        {
            return row.Protection == "Manual user hold" || row.Protection == "Registration"
                || row.Protection == "Spot probation" || row.Protection == "Login rate"
                || row.Protection == "Command rate" || row.Protection == "Concurrent sessions" || row.Protection == "Reconnect escalation"
                || row.Provenance == "socket" || row.Provenance == "local socket";
        }

        internal static SecurityEventRow[] Filter(SecurityEventRow[] rows, string filter, bool hideSenders,
            string action = "All", string protection = "")
        {
            // With no narrowing criterion, the same array instance is returned rather than a copy.
            if (filter == "All" && action == "All" && string.IsNullOrEmpty(protection) && !hideSenders) return rows;
            // Each clause passes when its criterion is inactive. Action "Enforced" keeps only rows
            // whose Action is "enforce". hideSenders drops only observed "Sender verification"
            // rows, so enforced ones stay visible.
            return rows.Where(row =>
                (action != "Enforced" || row.Action == "enforce") &&
                (action != "Observed" || row.Action == "observe") &&
                (string.IsNullOrEmpty(protection) || row.Protection == protection) &&
                (!hideSenders || row.Protection != "Sender verification" || row.Action != "observe") &&
                (filter != "Local connection/login activity" || IsLocal(row)) &&
                (filter != "Spot checks" || IsSpot(row))).ToArray();
        }

        /// <summary>
        /// "IP block" rows count as spot checks only when their Identity contains ":spot:", matched
        /// ordinally.
        /// </summary>
        private static bool IsSpot(SecurityEventRow row)
        {
            return row.Protection == "Sender verification" || row.Protection == "Spotted station"
                || row.Protection == "Spot rate" || row.Protection == "Spot probation" || row.Protection == "Registration"
                || (row.Protection == "IP block" && row.Identity != null && row.Identity.IndexOf(":spot:", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// The current selection is added so it stays in the list even when no row carries it.
        /// Blank values are dropped, duplicates are removed case-sensitively, and the result is
        /// sorted case-insensitively.
        /// </summary>
        internal static string[] ProtectionChoices(SecuritySnapshot snapshot, string selected)
        {
            return snapshot.Summary.Select(row => row.Protection)
                .Concat(snapshot.Recent.Select(row => row.Protection))
                .Concat(new[] { selected })
                .Where(value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// The SameRow overloads compare every shown field so that a refresh can detect when
        /// nothing has changed.
        /// </summary>
        internal static bool SameRow(SecuritySummaryRow left, SecuritySummaryRow right)
        {
            return left.Protection == right.Protection && left.Reason == right.Reason
                && left.Observed == right.Observed && left.Enforced == right.Enforced && left.LastUtc == right.LastUtc;
        }

        internal static bool SameRow(SecurityEventRow left, SecurityEventRow right)
        {
            return left.LastUtc == right.LastUtc && left.Protection == right.Protection && left.Reason == right.Reason
                && left.Action == right.Action && left.Caller == right.Caller && left.Origin == right.Origin
                && left.Via == right.Via && left.Ip == right.Ip && left.Provenance == right.Provenance
                && left.Evidence == right.Evidence && left.Identity == right.Identity && left.RetrySeconds == right.RetrySeconds
                && left.Decisions == right.Decisions;
        }

        internal static bool SameRow(SecurityCooldownRow left, SecurityCooldownRow right)
        {
            return left.Source == right.Source && left.TargetKind == right.TargetKind && left.Target == right.Target
                && left.Reason == right.Reason && left.CreatedBy == right.CreatedBy && left.ExpiresUtc == right.ExpiresUtc
                && left.Identity == right.Identity && left.Mode == right.Mode
                && left.EscalationMode == right.EscalationMode
                && left.RetrySeconds == right.RetrySeconds && left.ProposedRetrySeconds == right.ProposedRetrySeconds;
        }

        internal static bool SameRow(SecurityQuarantineRow left, SecurityQuarantineRow right)
        {
            return left.Address == right.Address && left.Mode == right.Mode && left.ExpiresUtc == right.ExpiresUtc
                && left.RetrySeconds == right.RetrySeconds && left.CooldownEpisodes == right.CooldownEpisodes
                && left.RejectedLogins == right.RejectedLogins
                && left.DeniedConnections == right.DeniedConnections;
        }

        /// <summary>
        /// Rows are compared by position, so the same rows in a different order count as a change.
        /// </summary>
        internal static bool SameRows<T>(T[] previous, T[] current, Func<T, T, bool> sameRow)
        {
            if (previous.Length != current.Length) return false;
            for (int i = 0; i < current.Length; i++) if (!sameRow(previous[i], current[i])) return false;
            return true;
        }

        /// <summary>
        /// The column is looked up by name on the array's element type; a null or unknown column
        /// returns the input unchanged. When the type has a LastUtc property and it is not the sort
        /// column, ties fall back to newest first. For example, two rows with the same Caller
        /// sorted on "Caller" list the later LastUtc first.
        /// </summary>
        internal static Array Sort(Array rows, string column, bool descending)
        {
            Type type = rows.GetType().GetElementType();
            var properties = TypeDescriptor.GetProperties(type);
            var property = properties[column ?? ""];
            if (property == null) return rows;
            Func<object, object> value = row => property.GetValue(row);
            var primary = descending ? rows.Cast<object>().OrderByDescending(value) : rows.Cast<object>().OrderBy(value);
            var utc = properties["LastUtc"];
            object[] sorted = (utc != null && column != "LastUtc"
                ? primary.ThenByDescending(row => utc.GetValue(row)) : primary).ToArray();
            // A typed array of the original element type is rebuilt so that callers can cast the
            // result back.
            Array output = Array.CreateInstance(type, sorted.Length);
            for (int i = 0; i < sorted.Length; i++) output.SetValue(sorted[i], i);
            return output;
        }

        /// <summary>
        /// Produces a key used to match rows across refreshes. Quarantine rows use their Address.
        /// Other rows join six property values with newlines, with "" for any property the type
        /// lacks, so rows that agree on all six share a key.
        /// </summary>
        internal static string Key(object row)
        {
            if (row == null) return null;
            if (row is SecurityQuarantineRow exact) return exact.Address;
            var properties = TypeDescriptor.GetProperties(row);
            return string.Join("\n", new[] { "Protection", "Reason", "Identity", "Caller", "Origin", "Action" }
                .Select(name => properties[name] == null ? "" : Convert.ToString(properties[name].GetValue(row))));
        }

        internal static void BlockTargets(object row, out string call, out string ip)
        {
            call = LookupCall(row); ip = null;
            if (row is SecurityCooldownRow cooldown)
            {
                if (cooldown.Source == "Sysop manual hold")
                {
                    if (cooldown.TargetKind == "IP") ip = cooldown.Target; else call = cooldown.Target;
                }
                else if (cooldown.Identity != null && cooldown.Identity.StartsWith("L:", StringComparison.Ordinal))
                    call = cooldown.Identity.Substring(2);
                else if (cooldown.Identity != null && cooldown.Identity.StartsWith("LI:", StringComparison.Ordinal))
                    ip = cooldown.Identity.Substring(3);
            }
            // Quarantine and event rows supply only an IP; for event rows it is whatever Ip holds,
            // possibly empty.
            if (row is SecurityQuarantineRow quarantine) ip = quarantine.Address;
            if (row is SecurityEventRow evt) ip = evt.Ip;
        }

        /// <summary>
        /// Reads Caller when the row type has it, trims and uppercases it, and returns null unless
        /// the telnet callsign normalizer accepts the value.
        /// </summary>
        internal static string LookupCall(object row)
        {
            if (row == null) return null;
            var property = TypeDescriptor.GetProperties(row)["Caller"];
            string raw = property == null ? "" : Convert.ToString(property.GetValue(row)).Trim().ToUpperInvariant();
            string caller;
            return ArcShared.ArcUtils.UtilsCallsign.TryNormalizeTelnetUserCall(raw, out caller) ? caller : null;
        }

        /// <summary>
        /// Writes one "Title: value" line per property, with DateTime shown as "yyyy-MM-dd HH:mm:ss
        /// UTC". Evidence is split at "; " into indented lines, so "a; b" becomes "Evidence:", "
        /// a", "  b".
        /// </summary>
        internal static string Details(object row)
        {
            if (row == null) return "Select a record to view details.";
            return string.Join("\r\n", TypeDescriptor.GetProperties(row).Cast<PropertyDescriptor>().Select(property =>
            {
                object value = property.GetValue(row);
                string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss 'UTC'") : Convert.ToString(value);
                return ColumnTitle(property.Name) + ": " + (property.Name == "Evidence" ? "\r\n  " + text.Replace("; ", "\r\n  ") : text);
            }));
        }

        /// <summary>
        /// Builds one tab-separated line per row. Dates use the round-trip "o" format, and tabs and
        /// line breaks inside values become spaces so that each field stays in its column.
        /// </summary>
        internal static string RowText(object row)
        {
            return row == null ? "" : string.Join("\t", TypeDescriptor.GetProperties(row).Cast<PropertyDescriptor>().Select(p =>
            {
                object value = p.GetValue(row);
                return (value is DateTime ? ((DateTime)value).ToString("o") : Convert.ToString(value)).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
            }));
        }

        /// <summary>
        /// Collects the non-blank identifying values, trimmed, as search terms; Caller is stored
        /// under "Callsign", and properties the row lacks are skipped.
        /// </summary>
        internal static Dictionary<string, string> LogTerms(object row)
        {
            var terms = new Dictionary<string, string>();
            if (row == null) return terms;
            var properties = TypeDescriptor.GetProperties(row);
            foreach (string name in new[] { "Caller", "Identity", "Ip", "Address", "Origin", "Via", "Reason" })
            {
                var property = properties[name];
                string value = property == null ? "" : Convert.ToString(property.GetValue(row));
                if (!string.IsNullOrWhiteSpace(value)) terms[name == "Caller" ? "Callsign" : name] = value.Trim();
            }
            return terms;
        }

        /// <summary>
        /// A missing file yields defaults. Errors from XmlReader or XmlSerializer are not caught
        /// here and reach the caller.
        /// </summary>
        internal static SecurityMonitorPreference Read(string path)
        {
            if (!File.Exists(path)) return new SecurityMonitorPreference();
            // Preference is local and untrusted; keep it below a tight size ceiling and disable XML extensions.
            const long maxCharacters = 64 * 1024;
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maxCharacters };
            using (var reader = XmlReader.Create(path, settings))
            {
                var saved = new XmlSerializer(typeof(SecurityMonitorPreference)).Deserialize(reader) as SecurityMonitorPreference;
                if (saved == null || saved.Version != 1) return new SecurityMonitorPreference();
                // The older Filter value "Enforced actions" is migrated to Action "Enforced"
                // before validation; otherwise it would simply be reset to "All".
                if (saved.Filter == "Enforced actions") { saved.Action = "Enforced"; saved.Filter = "All"; }
                if (!Filters.Contains(saved.Filter)) saved.Filter = "All";
                if (!Actions.Contains(saved.Action)) saved.Action = "All";
                // A blank protection, or one longer than 100 characters, clears the protection
                // filter.
                if (string.IsNullOrWhiteSpace(saved.Protection) || saved.Protection.Length > 100) saved.Protection = "";
                // Null list entries are removed here, so later code can iterate grids and columns
                // without null checks.
                saved.Grids = (saved.Grids ?? new List<SecurityGridPreference>()).Where(g => g != null).Take(4).ToList();
                foreach (var grid in saved.Grids) grid.Columns = (grid.Columns ?? new List<SecurityColumnPreference>()).Where(c => c != null && c.Width >= 30 && c.Width <= 4000).Take(32).ToList();
                return saved;
            }
        }

        internal static void Save(string path, SecurityMonitorPreference saved)
        {
            // Same-directory atomic replace keeps old preferences if the final rename fails.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Serialize to a unique sibling temp file, then atomically replace.
                using (var stream = File.Create(temp)) new XmlSerializer(typeof(SecurityMonitorPreference)).Serialize(stream, saved);
                // File.Replace needs an existing destination, so the first save uses Move instead;
                // a null backup name means no backup copy is kept.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    internal static class MessageFormatting
    {
        /// <summary>
        /// Works paragraph by paragraph and breaks greedily at the last space that fits. With width
        /// 10, "alpha beta gamma" finds the space at index 10 and yields "alpha beta" and then
        /// "gamma". Line ends are normalized and the output is joined with CRLF.
        /// </summary>
        internal static string Wrap(string text, int width)
        {
            // Paragraphs keep their author-created boundaries. Only spaces are
            // wrap points, so longer words remain whole and no text is discarded.
            if (width < 1) throw new ArgumentOutOfRangeException("width");
            var output = new System.Collections.Generic.List<string>();
            foreach (string paragraph in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                string rest = paragraph;
                while (rest.Length > width)
                {
                    // The search runs backward from index width down to 0, so a space exactly at
                    // position width still allows a line of full width.
                    int split = rest.LastIndexOf(' ', width, width + 1);
                    // A split of -1 means there is no space in range, and 0 means the only space
                    // is a leading one; neither leaves a non-empty line.
                    if (split <= 0) throw new ArgumentException("A word or macro exceeds the selected width. Increase the width or shorten it; text will not be split or truncated.");
                    output.Add(rest.Substring(0, split).TrimEnd());
                    // Runs of spaces at a break are dropped from both the ending line and the next
                    // one.
                    rest = rest.Substring(split + 1).TrimStart(' ');
                }
                output.Add(rest);
            }
            return string.Join("\r\n", output);
        }

        /// <summary>
        /// Centers each line within the width. With box, "+--+" borders and "| "/" |" margins leave
        /// width-4 content columns; width 20 and "hello" give a left pad of (16-5)/2=5. Without
        /// box, text that already forms such a box is re-centered inside it rather than treated as
        /// plain lines.
        /// </summary>
        internal static string Format(string text, int width, bool box)
        {
            int inner = box ? width - 4 : width;
            string[] source = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            // An existing box needs at least three lines, identical top and bottom dash borders of
            // length 4 or more, and middle lines of the same length framed by "|".
            if (!box && source.Length >= 3 && source[0].Length >= 4 && source[0][0] == '+' && source[0].EndsWith("+") &&
                source[0].Substring(1, source[0].Length - 2).All(c => c == '-') &&
                source[source.Length - 1] == source[0] &&
                source.Skip(1).Take(source.Length - 2).All(line => line.Length == source[0].Length &&
                    line.StartsWith("|") && line.EndsWith("|")))
            {
                // The content width matches the one produced when box is true, so re-centering
                // keeps the box's size.
                int innerBox = source[0].Length - 4;
                for (int i = 1; i < source.Length - 1; i++)
                {
                    // Borders and surrounding spaces are stripped before re-centering; an odd
                    // remainder goes to the right through PadRight.
                    string core = source[i].Substring(1, source[i].Length - 2).Trim(' ');
                    if (core.Length > innerBox) throw new ArgumentException("Box content needs room for a space inside each border. Widen the box first.");
                    source[i] = "| " + (new string(' ', (innerBox - core.Length) / 2) + core).PadRight(innerBox) + " |";
                }
                return string.Join("\r\n", source);
            }
            // With box and a width below 4, inner is negative, so every line, even an empty one,
            // triggers this exception.
            if (source.Any(line => line.Length > inner)) throw new ArgumentException("A selected line exceeds the available width (" + inner + " columns). Shorten it or increase the width; text will not be truncated.");
            var output = new System.Collections.Generic.List<string>();
            if (box) output.Add("+" + new string('-', width - 2) + "+");
            foreach (string line in source)
            {
                // Integer division places any odd extra space on the right; unboxed lines get no
                // trailing padding.
                int left = (inner - line.Length) / 2;
                string content = new string(' ', left) + line;
                if (box) output.Add("| " + content.PadRight(inner) + " |"); else output.Add(content);
            }
            if (box) output.Add("+" + new string('-', width - 2) + "+");
            return string.Join("\r\n", output);
        }
    }
}

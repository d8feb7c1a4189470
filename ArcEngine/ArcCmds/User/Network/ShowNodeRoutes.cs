/*
 * Turns a node's routing snapshot into display lines: the local call, its direct peers, and the
 * remote nodes reachable through them, grouped by the set of peers they are reached via. Format
 * does the filtering and ordering. NameRows lays calls out five to a row, ViaRows wraps a peer
 * list to the screen width, and Truncated closes the output early when the line cap is hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ArcEngine.ArcCmds.User.Network
{
    internal static class ShowNodeRoutes
    {
        private const int MaximumLines = 1024;

        internal static string[] Format(string local, string[] direct,
            IDictionary<string, string[]> routes, bool truncated)
        {
            // Direct peers are deduplicated and sorted ordinally, and the local call is dropped
            // even if it appears in the list.
            string[] peers = direct
                .Where(c => c != local)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(c => c, StringComparer.Ordinal)
                .ToArray();
            var peerSet = new HashSet<string>(peers, StringComparer.Ordinal);
            // A remote node is kept only if at least one of its route entries is a direct peer. A
            // node known only through non-peers is left out, and direct peers are never listed
            // again as remote.
            var remote = routes
                .Where(r => r.Key != local && !peerSet.Contains(r.Key))
                .Select(r => new {
                    Call = r.Key,
                    Via = r.Value.Where(peerSet.Contains).Distinct(StringComparer.Ordinal)
                        .OrderBy(c => c, StringComparer.Ordinal).ToArray()
                })
                .Where(r => r.Via.Length != 0)
                .OrderBy(r => r.Call, StringComparer.Ordinal)
                .ToArray();
            // Remotes with identical via lists share a group. For example, X and Y both reached
            // via A and B form group A,B. Because Via is sorted, the first member's list stands
            // for the whole group.
            var routeGroups = remote.GroupBy(r => string.Join(",", r.Via))
                .OrderBy(g => g.Key, StringComparer.Ordinal);

            var lines = new List<string>
            {
                "Cluster Node Configuration:",
                local,
                "Direct peers (" + peers.Length + "):"
            };
            foreach (string line in NameRows(peers, "  ")) {
                // Rows stop at two below MaximumLines, leaving room for the closing note that
                // Truncated adds.
                if (lines.Count >= MaximumLines - 2) return Truncated(lines);
                lines.Add(line);
            }
            if (peers.Length == 0) lines.Add("  (none)");
            lines.Add("Remote nodes (" + remote.Length + "):");
            lines.Add("Via lists reachable first-hop peers, not immediate remote neighbors.");
            lines.Add("Node calls only; these lists do not represent logged-in users.");
            if (remote.Length == 0) {
                lines.Add("  (none reported)");
            }
            foreach (var group in routeGroups) {
                foreach (string viaRows in ViaRows(group.First().Via)) {
                    if (lines.Count >= MaximumLines - 2) return Truncated(lines);
                    lines.Add(viaRows);
                }
                foreach (string nameRows in NameRows(group
                    .Select(r => r.Call).ToArray(), "    ")) {
                    if (lines.Count >= MaximumLines - 2) return Truncated(lines);
                    lines.Add(nameRows);
                }
            }
            if (truncated) lines.Add("Reachability incomplete: snapshot limit or service unavailable.");
            lines.Add("Reachability depends on received topology; this is not a physical wiring map.");
            return lines.ToArray();
        }

        private static string[] Truncated(List<string> lines)
        {
            lines.Add("Output truncated at the SH/NODE display limit; additional nodes/routes omitted.");
            return lines.ToArray();
        }

        private static IEnumerable<string> NameRows(string[] names, string indent)
        {
            // Five calls per row, each padded to 13 columns, with trailing spaces trimmed. Seven
            // calls give one row of five and one row of two.
            for (int start = 0; start < names.Length; start += 5) {
                var sb = new StringBuilder(indent);
                for (int i = start; i < Math.Min(start + 5, names.Length); i++) {
                    sb.Append(names[i].PadRight(13));
                }
                yield return sb.ToString().TrimEnd();
            }
        }

        private static IEnumerable<string> ViaRows(string[] peers)
        {
            string prefix = "  Via: ";
            bool first = true;
            foreach (string peer in peers) {
                string token = first ? peer : ", " + peer;
                // When the next peer would pass 76 columns, the line ends with a comma and that
                // peer starts a new line indented seven spaces, so it sits under the first peer.
                if (prefix.Length + token.Length > 76) {
                    yield return prefix + ",";
                    prefix = "       " + peer;
                } else {
                    prefix += token;
                }
                first = false;
            }
            // The count is of via peers. Peers A and B give a line reading Via: A, B [2 routes],
            // and the tag moves to its own line if it would pass 78 columns.
            string count = " [" + peers.Length + (peers.Length == 1 ? " route]" : " routes]");
            if (prefix.Length + count.Length > 78) {
                yield return prefix;
                prefix = "      ";
            }
            yield return prefix + count;
        }
    }
} // End namespace

using System;
using System.Linq;

namespace ArcEngine
{
    /// <summary>
    /// A bounded picture of the cluster network at one moment: this node, its direct peers, the
    /// nodes reported over PC92 and the links between them, plus local spot sources.
    /// </summary>
    public sealed class NetworkTopologySnapshot
    {
        public DateTime CapturedUtc { get; set; }
        public NetworkTopologyNode[] Nodes { get; set; } = new NetworkTopologyNode[0];
        public NetworkTopologyLink[] Links { get; set; } = new NetworkTopologyLink[0];

        /// <summary>Set when node or link limits left part of the network out.</summary>
        public bool Truncated { get; set; }

        /// <summary>
        /// Adds spot sources (such as IRC feeds) as nodes linked to the local node. The links are
        /// marked as spot sources, so they are never taken for cluster peer paths. Sources whose
        /// name is already present are skipped.
        /// </summary>
        public static NetworkTopologySnapshot IncludeSpotSources(NetworkTopologySnapshot snapshot, NetworkTopologyNode[] sources)
        {
            if (snapshot == null || sources == null || sources.Length == 0)
            {
                return snapshot;
            }
            var local = snapshot.Nodes.FirstOrDefault(n => n.Local);
            var added = sources.Where(s => s != null && snapshot.Nodes.All(n => n.Callsign != s.Callsign))
                .GroupBy(s => s.Callsign, StringComparer.Ordinal).Select(g => g.First()).ToArray();
            snapshot.Nodes = snapshot.Nodes.Concat(added).OrderBy(n => n.Callsign, StringComparer.Ordinal).ToArray();
            if (local != null)
            {
                snapshot.Links = snapshot.Links.Concat(added.Select(s => new NetworkTopologyLink
                {
                    Source = local.Callsign,
                    Target = s.Callsign,
                    TargetDisplayName = s.DisplayName ?? s.Callsign,
                    Direct = true,
                    SpotSource = true,
                    ReportedBy = local.Callsign,
                    InitiatedBy = local.Callsign
                })).ToArray();
            }
            return snapshot;
        }
    }

    /// <summary>One node (or spot source) of a topology snapshot and what is known about it.</summary>
    public sealed class NetworkTopologyNode
    {
        public string Callsign { get; set; }

        /// <summary>Name shown in place of the callsign, for entries that are not stations.</summary>
        public string DisplayName { get; set; }

        public bool Local { get; set; }
        public bool Direct { get; set; }
        public bool SpotSource { get; set; }
        public string Status { get; set; }

        /// <summary>PC92 identity slot, for example "5N0DE:5960:1234".</summary>
        public string Identity { get; set; }

        public string Software { get; set; }
        public string Endpoint { get; set; }

        /// <summary>Call of the side that opened a direct link, when it is known.</summary>
        public string DirectInitiator { get; set; }

        public TimeSpan? LocalUptime { get; set; }
        public int? DirectPeerCount { get; set; }
        public int? UserCount { get; set; }
        public string UserCountSource { get; set; }
        public DateTime? UserCountUtc { get; set; }
        public DateTime? RefreshedUtc { get; set; }
    }

    /// <summary>A link between two nodes of a topology snapshot; direction is not meaningful.</summary>
    public sealed class NetworkTopologyLink
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public string TargetDisplayName { get; set; }
        public bool Direct { get; set; }
        public bool SpotSource { get; set; }

        /// <summary>Comma-separated origins that reported the link.</summary>
        public string ReportedBy { get; set; }

        public string InitiatedBy { get; set; }
    }
}

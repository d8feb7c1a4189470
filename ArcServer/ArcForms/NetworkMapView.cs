/*
 * Works out which parts of a topology snapshot a map draws for a given mode. Create builds an
 * adjacency list from the links whose endpoints are both known and distinct, then runs a
 * breadth-first search. In the local neighbourhood mode the search is bounded by hop count.
 * Otherwise it builds a spanning forest that keeps one tree link per reached node. Depth records
 * each reached callsign, and only those nodes are kept. Help supplies the per-mode text and
 * FindCall resolves a typed callsign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcEngine;

namespace ArcServer.ArcForms
{
    internal sealed class NetworkMapView
    {
        private const string ColorKey = "\r\n\r\nColors: green ARC6.6; blue AR-Cluster (version unknown); purple DXSpider; teal CC-Cluster; brown ARC4; gray unidentified.";
        internal NetworkTopologyNode[] Nodes;
        internal NetworkTopologyLink[] Links;
        /// <summary>
        /// Hop distance from the search start for each node that will be shown; a node's presence
        /// here is what keeps it in Nodes.
        /// </summary>
        internal Dictionary<string, int> Depth = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Counts against the full snapshot; RevealedLinks counts only extra links shown for the
        /// selected node.
        /// </summary>
        internal int HiddenLinks, HiddenNodes, RevealedLinks;

        internal static string FindCall(IEnumerable<NetworkTopologyNode> nodes, string query)
        {
            // Spot sources are excluded, and the result is an exact match if one exists, else the
            // first case-insensitive prefix match. For example, with K1ABC and K1AB-2 and the
            // query k1ab there is no exact match, and K1AB-2 sorts first because '-' precedes 'C',
            // so it is returned.
            if (string.IsNullOrWhiteSpace(query))
                return null;
            // Resolve case-insensitive matches deterministically:
            // exact callsign first, then case-insensitive prefix.
            var calls = nodes.Where(n => !n.SpotSource).Select(n => n.Callsign)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToArray();
            return calls.FirstOrDefault(c => string.Equals(c, query, StringComparison.OrdinalIgnoreCase)) ??
                calls.FirstOrDefault(c => c.StartsWith(query, StringComparison.OrdinalIgnoreCase));
        }

        internal static string Help(NetworkMapMode mode, int neighborhoodHops = 2)
        {
            switch (mode)
            {
                case NetworkMapMode.LocalNeighborhood:
                    return "Local Neighborhood" + "\r\n\r\n" +
                        "Focus on this node, its direct peers and connected local spot sources, up to " +
                        neighborhoodHops + " hop(s) from this node. Useful for checking nearby connectivity without the full network clutter. " +
                        "Nodes outside this neighborhood are hidden." + ColorKey;
                case NetworkMapMode.SimplifiedNetwork:
                    return "Simplified Network" + "\r\n\r\n" +
                        "A compact overview of all known nodes and connected spot sources. One representative display path is retained per node; alternate links are hidden until you select a node. Click empty space to hide them again. These display paths are not spot routes. " +
                        "Position does not show geography or hop levels; separate reported components remain separate." + ColorKey;
                default:
                    return "All Links" + "\r\n\r\n" +
                        "Show every connection in this node's retained snapshot, including alternate paths, loops and connected local spot sources. Useful for inspecting redundancy and the network's spider web; zoom and pan to explore dense areas. Reported links can be incomplete or asymmetric." +
                        ColorKey;
            }
        }

        internal static NetworkMapView Create(NetworkTopologySnapshot source, NetworkMapMode mode, string selected, int neighborhoodHops = 2)
        {
            var result = new NetworkMapView();
            // ToDictionary throws if the snapshot repeats a callsign.
            var nodes = source.Nodes.ToDictionary(n => n.Callsign, StringComparer.Ordinal);
            var links = source.Links.Where(l => l.Source != l.Target && nodes.ContainsKey(l.Source) && nodes.ContainsKey(l.Target)).ToArray();
            // Each link is listed under both endpoints, so the searches treat links as undirected.
            var neighbours = nodes.Keys.ToDictionary(n => n, _ => new List<NetworkTopologyLink>(), StringComparer.Ordinal);
            foreach (var l in links) { neighbours[l.Source].Add(l); neighbours[l.Target].Add(l); }
            var selectedLinks = new HashSet<NetworkTopologyLink>();
            var roots = source.Nodes.Where(n => n.Local).OrderBy(n => n.Callsign, StringComparer.Ordinal).Select(n => n.Callsign).ToArray();
            if (mode == NetworkMapMode.LocalNeighborhood)
            {
                var q = new Queue<string>();
                foreach (var root in roots) { result.Depth[root] = 0; q.Enqueue(root); }
                // Direct peers are seeded at depth 1 alongside the local roots, so they are
                // included even when no reported link reaches them.
                foreach (var direct in source.Nodes.Where(n => n.Direct && !n.Local).OrderBy(n => n.Callsign, StringComparer.Ordinal))
                {
                    result.Depth[direct.Callsign] = 1;
                    q.Enqueue(direct.Callsign);
                }
                while (q.Count > 0)
                {
                    var n = q.Dequeue();
                    // Hop limits below 1 act as 1. A node at the limit is kept but not expanded;
                    // with 2 hops, peers of direct peers appear at depth 2 and go no further.
                    if (result.Depth[n] >= Math.Max(1, neighborhoodHops)) continue;
                    foreach (var l in neighbours[n]) { var other = l.Source == n ? l.Target : l.Source; if (!result.Depth.ContainsKey(other)) { result.Depth[other] = result.Depth[n] + 1; q.Enqueue(other); } }
                }
                // Every link between two kept nodes is shown here, including loops, not just the
                // links the search followed.
                foreach (var l in links.Where(l => result.Depth.ContainsKey(l.Source) && result.Depth.ContainsKey(l.Target))) selectedLinks.Add(l);
            }
            else
            {
                // Build a breadth-first tree from each unvisited node, preferring direct links, then callsign order.
                foreach (var n in roots.Concat(nodes.Keys.OrderBy(n => n, StringComparer.Ordinal)))
                {
                    // Each unvisited node starts a new tree at depth 0, so disconnected components
                    // stay separate, and local nodes are tried first as roots.
                    if (result.Depth.ContainsKey(n)) continue;
                    result.Depth[n] = 0;
                    var q = new Queue<string>(); q.Enqueue(n);
                    while (q.Count > 0)
                    {
                        var current = q.Dequeue();
                        // OrderByDescending puts direct links (true) before others, then the
                        // neighbour's callsign breaks ties. Only the link that first reaches a
                        // node is kept.
                        foreach (var l in neighbours[current].OrderByDescending(l => l.Direct).ThenBy(l => l.Source == current ? l.Target : l.Source, StringComparer.Ordinal))
                        { var other = l.Source == current ? l.Target : l.Source; if (!result.Depth.ContainsKey(other)) { result.Depth[other] = result.Depth[current] + 1; q.Enqueue(other); selectedLinks.Add(l); } }
                    }
                }
                // All links mode adds every snapshot link, including self-links and links the
                // adjacency filter dropped.
                if (mode == NetworkMapMode.AllLinks) foreach (var l in source.Links) selectedLinks.Add(l);
                else if (selected != null)
                    foreach (var l in links.Where(l => l.Source == selected || l.Target == selected)) { if (selectedLinks.Add(l)) result.RevealedLinks++; }
            }
            result.Nodes = source.Nodes.Where(n => result.Depth.ContainsKey(n.Callsign)).ToArray();
            // Filtering source keeps the snapshot's original node and link order.
            result.Links = source.Links.Where(selectedLinks.Contains).ToArray();
            result.HiddenLinks = source.Links.Length - result.Links.Length;
            result.HiddenNodes = source.Nodes.Length - result.Nodes.Length;
            return result;
        }
    }
}

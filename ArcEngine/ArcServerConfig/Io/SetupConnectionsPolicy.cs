/*
 * Builds the connection setup for a fresh install. It validates the node call and the peer
 * choices, rebuilds both device lists from defaults, and then enables entries according to the
 * caller's choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcInterfaces.Io;

namespace ArcEngine.ArcServerConfig.Io
{
    public sealed class StarterPeer
    {
        public string Call { get; private set; }
        public string Host { get; private set; }
        internal StarterPeer(string call, string host) { Call = call; Host = host; }
    }

    public static class CleanInstallConnections
    {
        /// <summary>
        /// A new array is built on every access, so a caller cannot change the list other callers
        /// see.
        /// </summary>
        public static StarterPeer[] Peers { get { return new[] { new StarterPeer("N1AAA", "dxc.node-a.example"), new StarterPeer("N2BBB", "dxc.node-b.example"), new StarterPeer("N3CCC", "dx.node-c.example"), new StarterPeer("N4DDD", "node-d.example") }; } }
        public static void Apply(ArcServerCfg cfg, string nodeCall, string[] selectedPeers, bool cwRtty, bool ftModes, bool telnetUsers, bool incomingNodes)
        {
            nodeCall = ArcShared.ArcUtils.ServerIdentity.ValidateCall(nodeCall);
            var peers = (selectedPeers ?? new string[0]).Select(c => (c ?? "").Trim().ToUpperInvariant()).ToArray();
            // Picks are trimmed and uppercased first, with null treated as empty, so " n1aaa"
            // counts as N1AAA. More than two picks, an unknown call, or a pick repeated after this
            // normalizing is rejected.
            if (peers.Length > 2 || peers.Any(c => !Peers.Any(p => p.Call == c)) || peers.Distinct().Count() != peers.Length)
                throw new ArgumentException("Select up to two of the four starter peers.");
            if (peers.Any(c => c == nodeCall))
                throw new ArgumentException("A node cannot select its own callsign as a starter peer.");
            // The lists are cleared first because LoadDefaults appends, and a rerun would
            // otherwise duplicate entries.
            cfg.IoDevices.Client.List.Clear(); cfg.IoDevices.Server.List.Clear();
            cfg.IoDevices.LoadDefaults(nodeCall);
            // Node-peer entries are enabled when their ConnectTo was picked. Every other client
            // entry follows cwRtty when its RbnFeedRole is CwRtty, and ftModes otherwise.
            foreach (var c in cfg.IoDevices.Client.List)
                c.Enabled = c.Type == ClientIoType.Ar6Node ? peers.Contains(c.ConnectTo) :
                    c.RbnFeedRole == "CwRtty" ? cwRtty : ftModes;
            // Telnet listeners follow telnetUsers; every other listener type follows
            // incomingNodes.
            foreach (var s in cfg.IoDevices.Server.List)
                s.Enabled = s.Type == ArcInterfaces.Io.ServerIoType.Telnet ? telnetUsers : incomingNodes;
            // Both review flags are cleared, so a fresh install starts with no pending RBN review.
            cfg.FtRbnClientRevision = 3; cfg.RbnReviewPending = false; cfg.RbnSuggestedFtEnable = false;
        }
    }
}

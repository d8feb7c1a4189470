using System;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// The users a directly connected PC9x peer reports for itself, with how complete and how fresh
    /// that report is.
    /// </summary>
    public sealed class PeerUserView
    {
        public string PeerCallsign { get; set; }
        public string Status { get; set; }
        public DateTime? RefreshedUtc { get; set; }

        /// <summary>True when the peer's own configuration is known and network-scoped.</summary>
        public bool Complete { get; set; }

        public int UserCount { get; set; }

        /// <summary>Filled only when users were asked for; empty otherwise.</summary>
        public ReportedPeerUser[] Users { get; set; } = new ReportedPeerUser[0];
    }

    /// <summary>One user in a peer's report: its call and the identity slot it was reported with.</summary>
    public sealed class ReportedPeerUser
    {
        public string Callsign { get; set; }
        public string ReportedIdentity { get; set; }
    }
}

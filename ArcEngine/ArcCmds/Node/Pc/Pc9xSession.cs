using System;
using System.Globalization;
using System.Linq;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// PC9x state of one session of one directly connected peer. A session where PC9x is allowed
    /// starts Pending; the peer's PC18 offering pc9x, or a PC92 frame the peer originates, moves it
    /// to Negotiating, and the PC20/PC22 exchange completes it as Pc9x. A session that completes
    /// without either, or that is not allowed PC9x, runs Legacy.
    /// </summary>
    internal sealed class Pc9xSession
    {
        /// <summary>A negotiation that has not completed within this time is given up.</summary>
        internal static readonly TimeSpan NegotiationTimeout = TimeSpan.FromMinutes(10);

        private readonly DateTime created;
        private bool pc18Seen;

        internal Pc9xSession(long version, bool allowed, DateTime utcNow)
        {
            Version = version;
            Allowed = allowed;
            created = utcNow;
            Mode = allowed ? Pc9xMode.Pending : Pc9xMode.Legacy;
            NextKeepalive = utcNow.AddHours(1);
            NextConfig = utcNow.AddHours(1);
            Clock = new Pc9xClock();
        }

        internal long Version { get; }
        internal bool Allowed { get; }
        internal Pc9xMode Mode { get; private set; }

        /// <summary>Set once the PC20/PC22 exchange has finished.</summary>
        internal bool Completed { get; private set; }

        /// <summary>Set once initialization has begun: a PC18 was handled or the exchange completed.</summary>
        internal bool Started { get; private set; }

        /// <summary>Set once the peer itself originated an accepted PC92 frame.</summary>
        internal bool PeerProved { get; private set; }

        internal string FallbackReason { get; private set; }
        internal string SoftwareName { get; private set; }
        internal bool IsCcCluster { get; private set; }
        internal DateTime NextKeepalive { get; set; }
        internal DateTime NextConfig { get; set; }

        /// <summary>PC92 frames accepted after completion.</summary>
        internal long PostCompletionPc92 { get; private set; }

        internal Pc9xClock Clock { get; }

        /// <summary>
        /// Handles the peer's PC18 banner: the software text is kept, and the session negotiates
        /// PC9x when it is allowed and the banner offers pc9x, otherwise it runs Legacy. False for a
        /// repeated PC18 or a closed session, which are ignored.
        /// </summary>
        internal bool OnPc18(string line)
        {
            if (Mode == Pc9xMode.Closed || pc18Seen) return false;
            pc18Seen = true;
            Started = true;
            string[] fields = (line ?? string.Empty).Split('^');
            string text = fields.Length > 1 ? fields[1] : string.Empty;
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool offered = words.Any(w => string.Equals(w, "pc9x", StringComparison.OrdinalIgnoreCase));
            string software = string.Join(" ", words.Where(w => !string.Equals(w, "pc9x", StringComparison.OrdinalIgnoreCase)));
            if (software.Length > 0) SoftwareName = software.Length > 128 ? software.Substring(0, 128) : software;
            if (text.IndexOf("CC-Cluster", StringComparison.OrdinalIgnoreCase) >= 0 || (fields.Length > 2 && fields[2] == "3397")) IsCcCluster = true;
            if (Allowed && offered)
            {
                if (Mode == Pc9xMode.Pending || Mode == Pc9xMode.Initial) Mode = Pc9xMode.Negotiating;
            }
            else if (Mode != Pc9xMode.Pc9x)
            {
                Mode = Pc9xMode.Legacy;
            }
            return true;
        }

        /// <summary>
        /// Records a PC92 frame accepted from this peer; one the peer originated proves that it
        /// speaks PC9x and moves a Pending session to Negotiating. True while the session runs
        /// PC9x, so the frame may be acted on and relayed.
        /// </summary>
        internal bool OnPc92(string origin, string peerCall)
        {
            if (Mode == Pc9xMode.Closed || Mode == Pc9xMode.Legacy) return false;
            if (string.Equals(origin, peerCall, StringComparison.Ordinal))
            {
                PeerProved = true;
                if (Mode == Pc9xMode.Pending || Mode == Pc9xMode.Initial) Mode = Pc9xMode.Negotiating;
            }
            return Mode == Pc9xMode.Negotiating || Mode == Pc9xMode.Pc9x;
        }

        internal void ObservePc92AfterCompletion()
        {
            if (Completed) PostCompletionPc92++;
        }

        /// <summary>
        /// A keepalive from the peer itself names its software through the code of its identity
        /// slot; a known name replaces the banner text.
        /// </summary>
        internal void ObservePeerSoftware(Pc92Frame frame, string peerCall)
        {
            if (frame == null || frame.Operation != 'K' || frame.Origin != peerCall || frame.ParentIdentity == null) return;
            string[] parts = frame.ParentIdentity.Split(':');
            if (parts.Length > 1 && parts[1] == "3397") IsCcCluster = true;
            string reported = Pc92Topology.ReportedSoftware(frame.ParentIdentity);
            if (reported != null) SoftwareName = reported;
        }

        /// <summary>
        /// Ends the PC20/PC22 exchange: a negotiating session becomes Pc9x; a Pending one whose
        /// peer never proved PC9x falls back to Legacy.
        /// </summary>
        internal void Complete(DateTime utcNow)
        {
            if (Completed || Mode == Pc9xMode.Closed) return;
            Completed = true;
            Started = true;
            if (Mode == Pc9xMode.Negotiating)
            {
                Mode = Pc9xMode.Pc9x;
                NextKeepalive = utcNow.AddHours(1);
            }
            else if (Mode == Pc9xMode.Pending || Mode == Pc9xMode.Initial)
            {
                Fallback("peer-sent-no-pc92");
            }
        }

        internal void Fallback(string reason)
        {
            if (Mode == Pc9xMode.Closed) return;
            Mode = Pc9xMode.Legacy;
            FallbackReason = reason;
        }

        internal void Close()
        {
            Mode = Pc9xMode.Closed;
        }

        /// <summary>True when a PC9x negotiation has run longer than NegotiationTimeout without completing.</summary>
        internal bool Expired(DateTime utcNow)
        {
            return !Completed && Mode == Pc9xMode.Negotiating && utcNow - created >= NegotiationTimeout;
        }
    }

    /// <summary>
    /// Watches the clock of a direct peer through the ids of the PC92 frames it originates (seconds
    /// since midnight). A CC-Cluster peer whose clock is off by whole quarter hours, as when it
    /// stamps local time, gets a steady adjustment once the same offset is seen twice running;
    /// other peers are never adjusted, and their skewed frames are refused by the topology.
    /// </summary>
    internal sealed class Pc9xClock
    {
        private const int Quarter = Pc92Topology.TimeToleranceSeconds;
        private int candidate;

        /// <summary>Last seen difference of the peer's clock minus UTC, in seconds.</summary>
        internal double? ObservedOffset { get; private set; }

        /// <summary>Seconds added to the peer's own ids; 0 when its clock is used as is.</summary>
        internal int AdjustmentSeconds { get; private set; }

        internal void Observe(Pc92Frame frame, string peerCall, bool isCcCluster, DateTime receivedUtc)
        {
            if (frame == null || frame.Origin != peerCall) return;
            decimal now = (decimal)(receivedUtc - receivedUtc.Date).TotalSeconds;
            decimal offset = frame.Id - now;
            // The id carries no date, so the offset is folded into half a day either way.
            if (offset > 43200m) offset -= 86400m;
            else if (offset <= -43200m) offset += 86400m;
            ObservedOffset = (double)offset;
            if (!isCcCluster)
            {
                AdjustmentSeconds = 0;
                candidate = 0;
                return;
            }
            int quarters = (int)Math.Round(offset / Quarter, MidpointRounding.AwayFromZero);
            int proposed = -quarters * Quarter;
            if (Math.Abs((double)offset) < Quarter / 2.0) proposed = 0;
            if (proposed == candidate) AdjustmentSeconds = proposed;
            candidate = proposed;
        }

        internal int AdjustmentFor(string origin, string peerCall)
        {
            return string.Equals(origin, peerCall, StringComparison.Ordinal) ? AdjustmentSeconds : 0;
        }
    }
}

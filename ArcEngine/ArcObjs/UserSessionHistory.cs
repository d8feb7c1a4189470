/*
 * Keeps in-memory histories of user logins and node links, holding open sessions in a dictionary
 * keyed by id and moving each one into a bounded list of completed records when it ends. Begin
 * opens a record, node links can then be marked ready, and End stamps the end time and an elapsed
 * duration from a tick counter before pruning by age, by per-key count and by total count.
 * Snapshot returns copies and fills in the running duration of open sessions. UserSessionSummary
 * and UserSessionLookup group, normalize and filter user records, and LoginWarningWindow throttles
 * pre-login warning messages per sixty-second window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace ArcEngine.ArcObjs
{
    public sealed class UserSessionRecord
    {
        public Guid SessionId { get; internal set; }
        public string Callsign { get; internal set; }
        public string RemoteAddress { get; internal set; }
        public DateTime LoginUtc { get; internal set; }
        public DateTime? LogoutUtc { get; internal set; }
        public double DurationSeconds { get; internal set; }
        public string Reason { get; internal set; }
        /// <summary>
        /// Raw tick stamp taken at Begin; durations are tick differences divided by the history's
        /// frequency, so they do not depend on wall-clock changes.
        /// </summary>
        internal long Started;
        /// <summary>
        /// MemberwiseClone gives a shallow copy, and every member here is a value type or an
        /// immutable string, so later changes to the stored record do not show in a copy.
        /// </summary>
        internal UserSessionRecord Copy() { return (UserSessionRecord)MemberwiseClone(); }
    }

    public sealed class UserSessionSummary
    {
        public string Callsign { get; private set; }
        public string ObservedAddresses { get; private set; }
        public int RecentLogins { get; private set; }
        public int ShortSessions { get; private set; }
        public double? MedianSeconds { get; private set; }
        public int Active { get; private set; }
        public DateTime? LastDisconnectUtc { get; private set; }
        public string LastReason { get; private set; }
        /// <summary>
        /// Groups by callsign and looks at logins in the ten minutes up to now. The median averages
        /// the two middle entries of the sorted durations: for [5, 10, 20, 40] it uses indexes 1
        /// and 2, giving 15; for three entries both indexes are 1, giving the middle value. Rows
        /// are ordered by recent logins, highest first, then by callsign.
        /// </summary>
        public static UserSessionSummary[] Create(UserSessionRecord[] records, DateTime now)
        {
            DateTime since = now.AddMinutes(-10);
            return records
                .GroupBy(r => r.Callsign)
                .Select(group =>
                {
                    var recentLogins = group.Where(r => r.LoginUtc >= since && r.LoginUtc <= now).ToArray();
                    // Open sessions are excluded here, so a running duration filled in by Snapshot
                    // never counts as short or toward the median.
                    var completedRecentDurations = recentLogins.Where(r => r.LogoutUtc.HasValue).Select(r => r.DurationSeconds).OrderBy(s => s).ToArray();
                    var mostRecentDisconnect = group.Where(r => r.LogoutUtc.HasValue)
                        .OrderByDescending(r => r.LogoutUtc).FirstOrDefault();
                    // Active and the last disconnect look at the whole group, not only the
                    // ten-minute window.
                    return new UserSessionSummary
                    {
                        Callsign = group.Key,
                        ObservedAddresses = string.Join(", ", group
                            .Select(r => UserSessionLookup.NormalizeForDisplay(r.RemoteAddress))
                            .Where(a => a.Length != 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)),
                        RecentLogins = recentLogins.Length,
                        ShortSessions = completedRecentDurations.Count(s => s < 30.0),
                        MedianSeconds = completedRecentDurations.Length == 0 ? (double?)null :
                            (completedRecentDurations[(completedRecentDurations.Length - 1) / 2] +
                             completedRecentDurations[completedRecentDurations.Length / 2]) / 2.0,
                        Active = group.Count(r => !r.LogoutUtc.HasValue),
                        LastDisconnectUtc = mostRecentDisconnect == null ? (DateTime?)null : mostRecentDisconnect.LogoutUtc,
                        LastReason = mostRecentDisconnect == null ? "" : mostRecentDisconnect.Reason
                    };
                })
                .OrderByDescending(s => s.RecentLogins)
                .ThenBy(s => s.Callsign)
                .ToArray();
        }
    }

    public static class UserSessionLookup
    {
        /// <summary>
        /// Trims the text and parses it as an IP address, converting IPv4-mapped IPv6 to plain IPv4
        /// so the two forms compare equal; on blank or unparsable input it returns false and leaves
        /// normalized null.
        /// </summary>
        public static bool TryNormalizeIp(string value, out string normalized)
        {
            normalized = null;
            IPAddress parsed;
            if (string.IsNullOrWhiteSpace(value) || !IPAddress.TryParse(value.Trim(), out parsed))
                return false;
            if (parsed.IsIPv4MappedToIPv6) parsed = parsed.MapToIPv4();
            normalized = parsed.ToString();
            return true;
        }

        internal static string NormalizeForDisplay(string address)
        {
            string normalized;
            // Unparsable text is shown as trimmed raw text, and null becomes an empty string.
            return TryNormalizeIp(address, out normalized) ? normalized : (address ?? "").Trim();
        }

        public static bool SameAddress(string first, string second)
        {
            string left, right;
            // Both sides must parse, so two identical strings that are not IP addresses are never
            // the same address.
            return TryNormalizeIp(first, out left) && TryNormalizeIp(second, out right) &&
                string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        public static UserSessionRecord[] Filter(UserSessionRecord[] records, string remoteAddress)
        {
            string normalized;
            // A blank filter returns the input array itself, not a copy.
            if (string.IsNullOrWhiteSpace(remoteAddress)) return records;
            // A non-blank value that does not parse throws rather than matching nothing.
            if (!TryNormalizeIp(remoteAddress, out normalized)) throw new ArgumentException("Enter an IPv4 or IPv6 address.");
            return records.Where(r => SameAddress(r.RemoteAddress, normalized)).ToArray();
        }
    }

    public sealed class UserSessionHistory
    {
        public const int CompletedLimit = 10000;
        public const int PerUserLimit = 100;
        public const int ActiveLimit = 4096;
        /// <summary>
        /// Guards both the active dictionary and the completed list; every public method takes it.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<Guid, UserSessionRecord> active = new Dictionary<Guid, UserSessionRecord>();
        private readonly List<UserSessionRecord> completed = new List<UserSessionRecord>();
        private readonly Func<DateTime> utc;
        private readonly Func<long> ticks;
        private readonly long frequency;
        /// <summary>
        /// Takes the wall clock, tick source and ticks-per-second as delegates so time can be
        /// supplied from outside; the public constructor uses DateTime.UtcNow and Stopwatch.
        /// </summary>
        internal UserSessionHistory(Func<DateTime> utc, Func<long> ticks, long frequency)
        {
            this.utc = utc;
            this.ticks = ticks;
            this.frequency = frequency;
        }
        public UserSessionHistory() : this(() => DateTime.UtcNow, Stopwatch.GetTimestamp, Stopwatch.Frequency) { }
        /// <summary>
        /// Counts sessions refused at ActiveLimit and completed records dropped for the per-user or
        /// total limit; records removed by the one-hour age cut are not counted.
        /// </summary>
        public long OmittedOrEvicted { get; private set; }

        private static string Safe(string value)
        {
            // Removes control characters (not replaces them), keeps at most 256 characters, and
            // turns null into an empty string.
            return new string((value ?? "").Where(c => !char.IsControl(c)).Take(256).ToArray());
        }

        public void Begin(Guid id, string call, string address)
        {
            lock (gate)
            {
                // A repeated id is ignored, keeping the first record and its start time.
                if (active.ContainsKey(id)) return;
                // A refused session is never stored, so its later End finds nothing and does
                // nothing.
                if (active.Count >= ActiveLimit) { OmittedOrEvicted++; return; }
                active.Add(id, new UserSessionRecord
                {
                    SessionId = id,
                    Callsign = Safe(call).ToUpperInvariant(),
                    RemoteAddress = Safe(address),
                    LoginUtc = utc(),
                    Started = ticks(),
                    Reason = "Connected"
                });
            }
        }

        public void End(Guid id, string reason)
        {
            lock (gate)
            {
                UserSessionRecord record;
                // End on an unknown or already ended id is a no-op.
                if (!active.TryGetValue(id, out record)) return;
                active.Remove(id);
                record.LogoutUtc = utc();
                // Clamped at zero in case the tick source returns a smaller value than at Begin.
                record.DurationSeconds = Math.Max(0, (ticks() - record.Started) / (double)frequency);
                record.Reason = Safe(reason);
                completed.Add(record);
                // Aged records are removed first so they do not count toward the limits below.
                Trim();
                // The list is in end order, so FindIndex removes this callsign's oldest completed
                // record each pass until at most PerUserLimit remain.
                while (completed.Count(r => r.Callsign == record.Callsign) > PerUserLimit)
                {
                    completed.RemoveAt(completed.FindIndex(r => r.Callsign == record.Callsign));
                    OmittedOrEvicted++;
                }
                // Global cap drops from the front, which is the oldest completed session.
                while (completed.Count > CompletedLimit) { completed.RemoveAt(0); OmittedOrEvicted++; }
            }
        }

        private void Trim()
        {
            DateTime cutoff = utc().AddHours(-1);
            // Completed records always have LogoutUtc set, so each one older than an hour is
            // removed.
            completed.RemoveAll(r => r.LogoutUtc < cutoff);
        }

        public UserSessionRecord[] Snapshot()
        {
            lock (gate)
            {
                Trim();
                // One tick reading is shared by every open row, so their running durations are
                // measured at the same instant.
                long now = ticks();
                var rows = completed.Concat(active.Values).Select(r =>
                {
                    UserSessionRecord copy = r.Copy();
                    if (!copy.LogoutUtc.HasValue)
                        copy.DurationSeconds = Math.Max(0, (now - copy.Started) / (double)frequency);
                    return copy;
                });
                // Select is lazy, so the copies must be made here, inside the lock, before the
                // collections can change again.
                return rows.ToArray();
            }
        }
    }

    public sealed class NodeSessionRecord
    {
        public Guid SessionId { get; internal set; }
        public string Callsign { get; internal set; }
        public string ConfiguredPeer { get; internal set; }
        public string Direction { get; internal set; }
        public string RemoteAddress { get; internal set; }
        public int RemotePort { get; internal set; }
        public string ConfiguredDestination { get; internal set; }
        public string Protocol { get; internal set; }
        public DateTime ConnectedUtc { get; internal set; }
        public DateTime? ReadyUtc { get; internal set; }
        public DateTime? DisconnectedUtc { get; internal set; }
        public double DurationSeconds { get; internal set; }
        public string Reason { get; internal set; }
        internal long Started;
        internal NodeSessionRecord Copy() { return (NodeSessionRecord)MemberwiseClone(); }
    }

    public sealed class NodeSessionHistory
    {
        public const int CompletedLimit = 10000;
        public const int PerPeerLimit = 100;
        public const int ActiveLimit = 256;
        private readonly object gate = new object();
        private readonly Dictionary<Guid, NodeSessionRecord> active = new Dictionary<Guid, NodeSessionRecord>();
        private readonly List<NodeSessionRecord> completed = new List<NodeSessionRecord>();
        private readonly Func<DateTime> utc;
        private readonly Func<long> ticks;
        private readonly long frequency;
        internal NodeSessionHistory(Func<DateTime> utc, Func<long> ticks, long frequency)
        {
            this.utc = utc;
            this.ticks = ticks;
            this.frequency = frequency;
        }
        public long OmittedOrEvicted { get; private set; }
        public NodeSessionHistory() : this(() => DateTime.UtcNow, Stopwatch.GetTimestamp, Stopwatch.Frequency) { }
        /// <summary>
        /// Same cleaning as the user history, with the length cap taken from ActiveLimit (256
        /// characters).
        /// </summary>
        private static string Safe(string value) { return new string((value ?? "").Where(c => !char.IsControl(c)).Take(ActiveLimit).ToArray()); }

        public void Begin(Guid connectionId, string configuredPeer, string direction, string address, int port,
            string destination, string protocol)
        {
            lock (gate)
            {
                if (active.ContainsKey(connectionId)) return;
                if (active.Count >= ActiveLimit) { OmittedOrEvicted++; return; }
                // The stored SessionId is a new Guid, separate from the connectionId used as the
                // key; Callsign stays empty until MarkReady, and a port outside 1 to 65535 is
                // stored as 0.
                active.Add(connectionId, new NodeSessionRecord {
                    SessionId = Guid.NewGuid(), Callsign = "",
                    ConfiguredPeer = Safe(configuredPeer).ToUpperInvariant(), Direction = Safe(direction),
                    RemoteAddress = Safe(address), RemotePort = port >= 1 && port <= 65535 ? port : 0,
                    ConfiguredDestination = Safe(destination), Protocol = Safe(protocol), ConnectedUtc = utc(),
                    Started = ticks(), Reason = "Login pending" });
            }
        }

        /// <summary>
        /// Each call overwrites callsign, protocol and reason, but ReadyUtc keeps the time of the
        /// first call.
        /// </summary>
        public void MarkReady(Guid connectionId, string call, string protocol)
        {
            lock (gate)
            {
                NodeSessionRecord record;
                if (!active.TryGetValue(connectionId, out record)) return;
                record.Callsign = Safe(call).ToUpperInvariant();
                record.Protocol = Safe(protocol);
                if (!record.ReadyUtc.HasValue) record.ReadyUtc = utc();
                record.Reason = "Connected";
            }
        }

        public void End(Guid connectionId, string reason)
        {
            lock (gate)
            {
                NodeSessionRecord record;
                if (!active.TryGetValue(connectionId, out record)) return;
                active.Remove(connectionId);
                record.DisconnectedUtc = utc();
                record.DurationSeconds = Math.Max(0, (ticks() - record.Started) / (double)frequency);
                record.Reason = Safe(reason);
                completed.Add(record);
                Trim();
                // Computed after End, so a link that never became ready is keyed by its configured
                // peer or address.
                string peer = PeerKey(record);
                while (completed.Count(r => PeerKey(r) == peer) > PerPeerLimit)
                {
                    completed.RemoveAt(completed.FindIndex(r => PeerKey(r) == peer));
                    OmittedOrEvicted++;
                }
                while (completed.Count > CompletedLimit) { completed.RemoveAt(0); OmittedOrEvicted++; }
            }
        }

        /// <summary>
        /// Joins the direction with the best available name: callsign, else configured peer, else
        /// remote address. A record with Direction "inbound", no callsign and ConfiguredPeer
        /// "NODE1" gives "inbound|NODE1", so the same peer in each direction is limited separately.
        /// </summary>
        private static string PeerKey(NodeSessionRecord record)
        {
            string value = record.Callsign.Length != 0 ? record.Callsign : record.ConfiguredPeer;
            return record.Direction + "|" + (value.Length != 0 ? value : record.RemoteAddress);
        }
        private void Trim()
        {
            DateTime cutoff = utc().AddHours(-24);
            // Node history keeps completed links for 24 hours, longer than the one hour for users.
            completed.RemoveAll(r => r.DisconnectedUtc < cutoff);
        }
        public NodeSessionRecord[] Snapshot()
        {
            lock (gate)
            {
                Trim();
                long now = ticks();
                return completed.Concat(active.Values).Select(r => {
                    NodeSessionRecord copy = r.Copy();
                    if (!copy.DisconnectedUtc.HasValue) copy.DurationSeconds = Math.Max(0, (now - copy.Started) / (double)frequency);
                    return copy;
                }).ToArray();
            }
        }
    }

    internal sealed class LoginWarningWindow
    {
        private readonly object gate = new object();
        private readonly List<string> examples = new List<string>(3);
        /// <summary>
        /// Window start in the caller's seconds scale; it is meaningful only while initialized is
        /// true.
        /// </summary>
        private double started;
        private long suppressed;
        private bool initialized;

        internal static string SafeText(string value)
        {
            // Keeps the first 80 characters and replaces control characters with spaces, so each
            // example stays on one log line.
            return new string((value ?? "").Take(80).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        }

        /// <summary>
        /// Returns the messages to log now. If sixty or more seconds have passed since the window
        /// opened, the summary is emitted and state reset before this input opens a new window.
        /// Within a window the first three distinct inputs each produce a message and the rest are
        /// only counted: A, A, B, C, D gives messages for A, B and C with suppressed at 2.
        /// </summary>
        internal string[] Record(string input, double seconds)
        {
            lock (gate)
            {
                var messages = new List<string>(2);
                if (initialized && seconds - started >= 60.0)
                {
                    AddSummary(messages, "window elapsed");
                    examples.Clear();
                    suppressed = 0;
                    initialized = false;
                }
                if (!initialized)
                {
                    initialized = true;
                    started = seconds;
                }
                string safe = SafeText(input);
                if (examples.Count < 3 && !examples.Contains(safe))
                {
                    examples.Add(safe);
                    messages.Add("Invalid pre-login input: " + safe);
                }
                else if (suppressed < long.MaxValue)
                    suppressed++;
                return messages.ToArray();
            }
        }

        /// <summary>
        /// Ends the current window on demand with the caller's reason, and the next Record opens a
        /// fresh window.
        /// </summary>
        internal string[] Flush(string reason)
        {
            lock (gate)
            {
                var messages = new List<string>(1);
                AddSummary(messages, reason);
                examples.Clear();
                suppressed = 0;
                initialized = false;
                return messages.ToArray();
            }
        }

        private void AddSummary(List<string> messages, string reason)
        {
            // Nothing is emitted when no line was suppressed, so a window that only held its first
            // examples ends silently.
            if (suppressed != 0)
                messages.Add("Additional invalid pre-login lines suppressed=" + suppressed +
                    " (" + reason + "); first inputs: " + string.Join(" | ", examples.ToArray()));
        }
    }
}

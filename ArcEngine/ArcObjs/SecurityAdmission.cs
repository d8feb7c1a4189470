/*
 * Answers the admission checks for local Telnet users, sessions and spots, keeping all counters,
 * cooldowns, holds and sessions in dictionaries guarded by one lock. A typical check takes the
 * caller's monotonic time, prunes expired state, consults manual holds and active cooldowns first,
 * then counts attempts or distinct spot keys and starts a cooldown once a configured limit is
 * passed. Each check returns a Decision whose Allowed flag depends on the protection's mode, so
 * Observe lets the event through while still carrying a reason for Record to count. Operator
 * actions change holds or quarantines and then call SaveOperatorChange, and CaptureState and
 * RestoreState carry unexpired cooldowns and holds across restarts by converting between monotonic
 * seconds and wall-clock ticks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ArcEngine.ArcServerConfig;
using log4net;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// Local admission decisions for logins, sessions and spots: manual holds, login rate with
    /// cooldowns and reconnect escalation, exact-IP quarantine, concurrent sessions, listener
    /// password delays, spot and spotted-station limits. Times are monotonic seconds from the
    /// caller. Unexpired cooldowns, quarantines and holds are captured for the checkpoint;
    /// decision totals start fresh on each start.
    /// </summary>
    internal sealed class SecurityAdmission
    {
        /// <summary>
        /// Logger for operator actions such as holds set or cleared and quarantines cleared; inside
        /// Decision the name Log refers to that class's bool property instead.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(SecurityAdmission));

        /// <summary>
        /// The result of one check. A fresh Decision allows and carries no reason, so nothing is
        /// recorded for it. Identity names what was counted; its prefix tells the protection.
        /// </summary>
        internal sealed class Decision
        {
            /// <summary>
            /// Defaults to true so new Decision() is a plain pass; checks set it to !enforce, which
            /// lets Observe mode admit the event while still giving a reason that gets recorded.
            /// </summary>
            internal bool Allowed { get; set; } = true;

            /// <summary>True when this decision should be written to the log (rate limited).</summary>
            internal bool Log { get; set; }

            /// <summary>
            /// Record ignores a decision whose Reason is empty, so a check sets Reason only when it
            /// wants the event counted in the Security Monitor.
            /// </summary>
            internal string Reason { get; set; } = "";

            /// <summary>
            /// Prefixes used in this class are "B:" IP block, "L:"/"LI:" login per callsign/IP,
            /// "CB:" connection block, "LP:" listener password, "C:"/"CI:" sessions, "R:"
            /// registration, "P:" probation, "S:"/"SI:" spots, "D:"/"Q:"/"T:" spotted stations, and
            /// "MH:" from ManualUserHold.Identity.
            /// </summary>
            internal string Identity { get; set; } = "";

            /// <summary>
            /// Whole seconds rounded up by Seconds, so any remaining fraction shows as at least 1;
            /// zero means no delay applies.
            /// </summary>
            internal int RetrySeconds { get; set; }

            /// <summary>
            /// What was counted for the identity: attempts or distinct spots in the window,
            /// concurrent sessions, or password failures; single-event refusals use 1.
            /// </summary>
            internal int Count { get; set; }

            /// <summary>
            /// Passed to the diagnostics as extra detail; among the checks here only manual holds
            /// fill it, with the creator and reason.
            /// </summary>
            internal string Evidence { get; set; } = "";

            /// <summary>Set when another policy than the caller's answered, e.g. a manual hold.</summary>
            internal SecurityMode? PolicyMode { get; set; }

            /// <summary>
            /// Protection name that Record uses instead of the caller's, paired with PolicyMode so
            /// hold decisions land under "Manual user hold".
            /// </summary>
            internal string PolicyProtection { get; set; }

            /// <summary>
            /// OR-ed over both cooldowns Escalate may touch in one login retry; each is rate
            /// limited by ShouldLog under an "E:" prefixed identity.
            /// </summary>
            internal bool EscalationLog { get; set; }

            /// <summary>
            /// Stays null unless Escalate ran with escalation not Off, and RecordEscalation does
            /// nothing while it is null.
            /// </summary>
            internal string EscalationIdentity { get; set; }

            /// <summary>
            /// The larger proposed retry of the escalated cooldowns, because Escalate replaces it
            /// only with a bigger value.
            /// </summary>
            internal int EscalationRetrySeconds { get; set; }
        }

        /// <summary>
        /// An automatic penalty for one identity. Until is the deadline that blocks, Proposed is
        /// the deadline Observe-mode escalation would have set, and Cap is the ceiling escalation
        /// can reach; all are in the caller's monotonic seconds.
        /// </summary>
        private sealed class Cooldown
        {
            /// <summary>
            /// Kind is Login, Spot or Station and drives ClearKind and the Snapshot labels;
            /// TargetKind and Target are what the operator sees.
            /// </summary>
            internal string Identity, Kind, TargetKind, Target, Reason;
            /// <summary>
            /// Start is passed to the quarantine when pairing login rejections; after Escalate,
            /// Proposed is never below Until.
            /// </summary>
            internal double Start, Until, Proposed, Cap;
        }

        /// <summary>
        /// One reserved session: its base callsign and public IP, the latter null when the address
        /// is not public, so it never matches an IP count.
        /// </summary>
        private sealed class Session
        {
            internal string Base, Ip;
        }

        /// <summary>
        /// Listener password failures for one listener and one address.
        /// </summary>
        private sealed class PasswordState
        {
            /// <summary>
            /// Capped at 1000 by ListenerPasswordFailure.
            /// </summary>
            internal int Failures;
            /// <summary>
            /// First opens the 15-minute counting window; Until ends the retry delay and stays 0
            /// until the sixth failure.
            /// </summary>
            internal double First, Until;
        }

        /// <summary>
        /// Limit for each tracking table; when one is full, a new identity is not tracked and the
        /// current decision is still returned, while the logged table is cleared instead.
        /// </summary>
        private const int MaxTracked = 16384;
        /// <summary>
        /// The three Cooldown kinds, also the only kinds RestoreState accepts.
        /// </summary>
        private const string LoginKind = "Login", SpotKind = "Spot", StationKind = "Station";
        /// <summary>
        /// Every dictionary below and nextPrune are read and changed only while holding this lock
        /// on a shared instance.
        /// </summary>
        private readonly object gate = new object();
        private readonly SecurityDiagnostics diagnostics = new SecurityDiagnostics();
        private readonly TimedIpQuarantine quarantine = new TimedIpQuarantine();
        /// <summary>
        /// Per identity, the times of login attempts still inside the window, oldest first.
        /// </summary>
        private readonly Dictionary<string, Queue<double>> attempts = new Dictionary<string, Queue<double>>(StringComparer.Ordinal);
        /// <summary>
        /// Per identity, each distinct spot key with the time it was first seen inside the window.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, double>> distinct = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        /// <summary>
        /// Active cooldowns keyed by their identity string.
        /// </summary>
        private readonly Dictionary<string, Cooldown> cooldowns = new Dictionary<string, Cooldown>(StringComparer.Ordinal);
        private readonly Dictionary<string, ManualUserHold> holds = new Dictionary<string, ManualUserHold>(StringComparer.Ordinal);
        /// <summary>
        /// Reserved sessions by session id; nothing prunes these, so ReleaseSession must remove
        /// them.
        /// </summary>
        private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();
        /// <summary>
        /// Password failure state keyed by PasswordKey.
        /// </summary>
        private readonly Dictionary<string, PasswordState> passwords = new Dictionary<string, PasswordState>(StringComparer.Ordinal);
        /// <summary>
        /// Last log time per identity, used by ShouldLog.
        /// </summary>
        private readonly Dictionary<string, double> logged = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at 0, so the first Prune call with a non-negative time runs a full sweep.
        /// </summary>
        private double nextPrune;

        /// <summary>
        /// Called after each operator change so it is durable; it throws when the change stays in
        /// memory only. Null when nothing persists the state (offline or before start-up).
        /// </summary>
        internal Action SaveOperatorChange { get; set; }

        #region Names and addresses

        /// <summary>Upper-cased call with a numeric SSID removed, so "G4ABC-7" counts as "G4ABC".</summary>
        internal static string BaseCall(string call)
        {
            // A null call becomes an empty string, so the result is never null.
            var c = (call ?? "").Trim().ToUpperInvariant();
            // Only the last dash is considered, so "G4ABC-P-7" becomes "G4ABC-P".
            var dash = c.LastIndexOf('-');
            // The dash must not be first or last and the suffix must be all digits: "G4ABC-12"
            // gives "G4ABC", while "G4ABC-P" and "G4ABC-" stay unchanged.
            if (dash > 0 && dash < c.Length - 1 && c.Substring(dash + 1).All(char.IsDigit))
            {
                c = c.Substring(0, dash);
            }
            return c;
        }

        /// <summary>The address in canonical text (IPv4-mapped IPv6 as IPv4), or null.</summary>
        internal static string NormalizeIp(string address)
        {
            string normalized;
            // A null result means the text could not be read as one address; callers treat null as
            // having no address.
            return UserSessionLookup.TryNormalizeIp(address, out normalized) ? normalized : null;
        }

        /// <summary>
        /// The canonical address when it is publicly routable, otherwise null. Private, loopback,
        /// link-local, shared (CGNAT/hairpin), documentation and multicast ranges are not public.
        /// </summary>
        internal static string PublicIp(string address)
        {
            var normalized = NormalizeIp(address);
            IPAddress ip;
            // The normalized text is parsed again only to get the address bytes and family.
            if (normalized == null || !IPAddress.TryParse(normalized, out ip))
            {
                return null;
            }
            // Bytes are in network order: four for IPv4, sixteen for IPv6.
            var b = ip.GetAddressBytes();
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                    || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                    || (b[0] == 169 && b[1] == 254)
                    || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    || (b[0] == 192 && b[1] == 168)
                    || (b[0] == 192 && b[1] == 0 && (b[2] == 0 || b[2] == 2))
                    || (b[0] == 198 && (b[1] == 18 || b[1] == 19))
                    || (b[0] == 198 && b[1] == 51 && b[2] == 100)
                    || (b[0] == 203 && b[1] == 0 && b[2] == 113))
                {
                    return null;
                }
                return normalized;
            }
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Rejects ::1, ::, fe80::/10, fec0::/10, ff00::/8, fc00::/7 (the mask turns 0xFD
                // into 0xFC, so fd00:: is refused) and 2001:db8::/32.
                if (IPAddress.IPv6Loopback.Equals(ip) || IPAddress.IPv6Any.Equals(ip)
                    || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast
                    || (b[0] & 0xFE) == 0xFC
                    || (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8))
                {
                    return null;
                }
                return normalized;
            }
            // Any other address family counts as not public.
            return null;
        }

        /// <summary>
        /// Clamps configured values, e.g. Bound(0, 1, 300) gives 1 and Bound(900, 1, 300) gives
        /// 300.
        /// </summary>
        private static int Bound(int value, int minimum, int maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        private static int Seconds(double value)
        {
            // Rounds up so 0.2 seconds shows as 1, and zero or negative time gives 0.
            return value <= 0 ? 0 : (int)Math.Ceiling(value);
        }

        private static string HoldKey(bool ip, string target)
        {
            // Key for the holds table; the kind prefix keeps an IP and a callsign with the same
            // text apart.
            return (ip ? ManualUserHold.IpKind : ManualUserHold.CallsignKind) + ":" + target;
        }

        #endregion

        #region Recording

        /// <summary>
        /// Counts a decision in the Security Monitor. Decisions without a reason (plain passes)
        /// are not recorded; a decision answered by another policy is filed under that policy.
        /// </summary>
        internal void Record(string protection, SecurityMode mode, Decision decision, string caller, string origin, string via, string ip, string provenance)
        {
            // Plain passes have no reason and are not counted.
            if (decision == null || string.IsNullOrEmpty(decision.Reason))
            {
                return;
            }
            // The policy fields of a hold decision override the caller's; the raw address is kept
            // when it cannot be normalized, and blocked is simply !Allowed.
            diagnostics.Record(decision.PolicyProtection ?? protection, decision.PolicyMode ?? mode, decision.Reason,
                decision.Identity, caller, origin, via, NormalizeIp(ip) ?? ip, provenance, !decision.Allowed,
                decision.RetrySeconds, decision.Evidence ?? "");
        }

        /// <summary>Records a reconnect penalty extension proposed or applied by Login.</summary>
        internal void RecordEscalation(SecurityMode mode, Decision decision, string call, string ip)
        {
            // Nothing is recorded unless Escalate filled in an identity while escalation was on.
            if (decision == null || decision.EscalationIdentity == null || mode == SecurityMode.Off)
            {
                return;
            }
            // Counted as blocked only in Enforce, because Observe moves only the proposed
            // deadline.
            diagnostics.Record("Reconnect escalation", mode, "reconnect penalty extended", decision.EscalationIdentity,
                call, "", "", NormalizeIp(ip) ?? ip, "local socket", mode == SecurityMode.Enforce,
                decision.EscalationRetrySeconds);
        }

        /// <summary>At most one log line per identity every 30 seconds. Caller holds gate.</summary>
        private bool ShouldLog(string identity, double now)
        {
            double last;
            // Suppressed within 30 seconds; a time earlier than the stored one logs again instead
            // of being suppressed.
            if (logged.TryGetValue(identity, out last) && now - last < 30 && now >= last)
            {
                return false;
            }
            // Clearing the whole table lets some identities log once early, but keeps it bounded.
            if (logged.Count >= MaxTracked)
            {
                logged.Clear();
            }
            logged[identity] = now;
            return true;
        }

        /// <summary>Drops expired state at most once every 30 seconds. Caller holds gate.</summary>
        private void Prune(double now)
        {
            // Sweeps run at most once every 30 seconds, however often checks call in.
            if (now < nextPrune)
            {
                return;
            }
            nextPrune = now + 30;
            // Login windows are at most 300 seconds, so an identity whose newest attempt is older
            // than that has nothing left to count.
            foreach (var key in attempts.Where(x => x.Value.Count == 0 || now - x.Value.Last() > 300).Select(x => x.Key).ToArray())
            {
                attempts.Remove(key);
            }
            // Station windows reach 1200 seconds, so distinct-key tables are dropped only when
            // their newest key is older than that.
            foreach (var key in distinct.Where(x => x.Value.Count == 0 || now - x.Value.Values.Max() > 1200).Select(x => x.Key).ToArray())
            {
                distinct.Remove(key);
            }
            // Both deadlines must pass, so a cooldown kept alive only by Observe escalation stays
            // visible in Snapshot and in the checkpoint.
            foreach (var key in cooldowns.Where(x => x.Value.Until <= now && x.Value.Proposed <= now).Select(x => x.Key).ToArray())
            {
                cooldowns.Remove(key);
            }
            // Expired holds go even though lookups already ignore them by Deadline.
            foreach (var key in holds.Where(x => x.Value.Deadline <= now).Select(x => x.Key).ToArray())
            {
                holds.Remove(key);
            }
            // Kept until the delay is over and the 15-minute counting window has passed.
            foreach (var key in passwords.Where(x => x.Value.Until <= now && now - x.Value.First > 900).Select(x => x.Key).ToArray())
            {
                passwords.Remove(key);
            }
            // Log times older than 300 seconds no longer suppress anything.
            foreach (var key in logged.Where(x => now - x.Value > 300).Select(x => x.Key).ToArray())
            {
                logged.Remove(key);
            }
        }

        #endregion

        #region Cooldown helpers

        /// <summary>
        /// Only Until counts, so a cooldown whose only future deadline is Proposed does not block;
        /// a null identity (no public IP) gives null.
        /// </summary>
        private Cooldown Active(string identity, double now)
        {
            Cooldown cooldown;
            return identity != null && cooldowns.TryGetValue(identity, out cooldown) && cooldown.Until > now ? cooldown : null;
        }

        /// <summary>
        /// The cooldown with the later Until; on a tie the first argument wins, which in Login is
        /// the callsign cooldown.
        /// </summary>
        private static Cooldown Later(Cooldown first, Cooldown second)
        {
            if (first == null) return second;
            if (second == null) return first;
            return second.Until > first.Until ? second : first;
        }

        /// <summary>
        /// Cap is at least the cooldown itself; e.g. now 100, seconds 60, cap 3600 gives Until 160
        /// and Cap 3700. Spot and Station pass cap equal to seconds, so their Cap equals Until.
        /// </summary>
        private Cooldown StartCooldown(string identity, string kind, string targetKind, string target, string reason, double now, double seconds, double cap)
        {
            // New identities beyond the table limit are not tracked; the decision still applies.
            var cooldown = new Cooldown { Identity = identity, Kind = kind, TargetKind = targetKind, Target = target, Reason = reason, Start = now, Until = now + seconds, Proposed = now + seconds, Cap = now + Math.Max(seconds, cap) };
            // Replacing an identity already present is allowed even when the table is full.
            if (cooldowns.Count < MaxTracked || cooldowns.ContainsKey(identity))
            {
                cooldowns[identity] = cooldown;
            }
            // The counters for this identity are reset, so after the cooldown it starts again from
            // zero.
            attempts.Remove(identity);
            distinct.Remove(identity);
            return cooldown;
        }

        /// <summary>
        /// Called by a check whose mode is Off, so cooldowns of that kind do not remain when the
        /// protection is later turned back on.
        /// </summary>
        private void ClearKind(string kind)
        {
            foreach (var key in cooldowns.Where(x => x.Value.Kind == kind).Select(x => x.Key).ToArray())
            {
                cooldowns.Remove(key);
            }
        }

        /// <summary>Adds one attempt and returns the attempts inside the window.</summary>
        private int Attempt(string identity, int window, double now)
        {
            Queue<double> queue;
            if (!attempts.TryGetValue(identity, out queue))
            {
                // An untracked identity reports 1, the first attempt, which never passes a limit
                // of at least 1.
                if (attempts.Count >= MaxTracked)
                {
                    return 1;
                }
                attempts[identity] = queue = new Queue<double>();
            }
            // Sliding window: a time exactly window seconds old is dropped; with window 60 and
            // entries at 0 and 30, a call at 60 keeps 30 and returns 2.
            while (queue.Count > 0 && now - queue.Peek() >= window)
            {
                queue.Dequeue();
            }
            // The queue is bounded; only "more than the limit" matters.
            if (queue.Count < 4000)
            {
                queue.Enqueue(now);
            }
            return queue.Count;
        }

        /// <summary>
        /// Counts distinct keys seen for an identity inside the window, including this one. The
        /// same spot arriving twice counts once. With peek the key is not stored.
        /// </summary>
        private int Distinct(string identity, string key, int window, bool peek, double now)
        {
            Dictionary<string, double> seen;
            if (!distinct.TryGetValue(identity, out seen))
            {
                // A peek or a full table reports 1, as if this were the only key.
                if (peek || distinct.Count >= MaxTracked)
                {
                    return 1;
                }
                distinct[identity] = seen = new Dictionary<string, double>(StringComparer.Ordinal);
            }
            // Keys expire window seconds after they were first seen, because repeats do not
            // refresh their stored time.
            foreach (var old in seen.Where(x => now - x.Value >= window).Select(x => x.Key).ToArray())
            {
                seen.Remove(old);
            }
            // A null key is counted as the empty key.
            key = key ?? "";
            if (!seen.ContainsKey(key))
            {
                if (peek)
                {
                    // A peek reports the count as if the key were added, without storing it.
                    return seen.Count + 1;
                }
                // 100000 is above the largest spot limit of 10000, so capping storage does not
                // hide an overrun.
                if (seen.Count < 100000)
                {
                    seen[key] = now;
                }
            }
            return seen.Count;
        }

        private Decision CooldownDecision(Cooldown cooldown, bool enforce, double now)
        {
            // Observe allows while still carrying the reason; the retry is the time left on the
            // enforced deadline.
            return new Decision
            {
                Allowed = !enforce,
                Reason = cooldown.Reason,
                Identity = cooldown.Identity,
                RetrySeconds = Seconds(cooldown.Until - now),
                Count = 1,
                Log = ShouldLog(cooldown.Identity, now)
            };
        }

        /// <summary>
        /// A retry during an active login cooldown: adds the penalty step (after doubling the
        /// remaining time when geometric), never beyond the absolute cap. Enforce moves the real
        /// deadline; Observe only the proposed one.
        /// </summary>
        private void Escalate(SecurityCfg cfg, Cooldown cooldown, Decision decision, double now)
        {
            // ReconnectEscalationMode is separate from the login mode, so a login cooldown may be
            // enforced while escalation is only observed.
            var mode = cfg.ReconnectEscalationMode;
            if (mode == SecurityMode.Off)
            {
                return;
            }
            // Enforce builds on the real deadline; Observe builds on whichever is later, so
            // repeated observed retries keep growing the proposed deadline.
            double basis = mode == SecurityMode.Enforce ? cooldown.Until : Math.Max(cooldown.Until, cooldown.Proposed);
            double remaining = Math.Max(0, basis - now);
            // Example with Until 40 seconds away and a step of 10: geometric gives now+90, linear
            // gives now+50, both cut to Cap.
            double next = Math.Min(cooldown.Cap, now + (cfg.ReconnectGeometric ? 2 * remaining : remaining) + Bound(cfg.ReconnectPenaltyStepSeconds, 1, 300));
            // Only a later deadline is applied, so a Cap below the current Until never shortens a
            // cooldown.
            if (next > basis && mode == SecurityMode.Enforce)
            {
                cooldown.Until = next;
            }
            // Proposed never falls below Until, so it shows at least what is actually enforced.
            cooldown.Proposed = Math.Max(Math.Max(cooldown.Proposed, cooldown.Until), next);
            int proposed = Seconds(cooldown.Proposed - now);
            // Of the callsign and IP cooldowns, the decision keeps the one with the longer
            // proposed retry.
            if (decision.EscalationIdentity == null || proposed > decision.EscalationRetrySeconds)
            {
                decision.EscalationIdentity = cooldown.Identity;
                decision.EscalationRetrySeconds = proposed;
            }
            decision.EscalationLog |= ShouldLog("E:" + cooldown.Identity, now);
        }

        /// <summary>An active manual hold as a decision under its own mode, or null.</summary>
        private Decision HoldDecision(bool ip, string target, SecurityMode mode, double now)
        {
            ManualUserHold hold;
            // Mode Off ignores the hold; an expired hold still in the table is ignored by its
            // Deadline.
            if (mode == SecurityMode.Off || target == null || !holds.TryGetValue(HoldKey(ip, target), out hold) || hold.Deadline <= now)
            {
                return null;
            }
            // Only Enforce refuses; in Observe the hold still gives a reason so it is recorded.
            return new Decision
            {
                Allowed = mode != SecurityMode.Enforce,
                Reason = "sysop manual hold",
                Identity = hold.Identity,
                RetrySeconds = Seconds(hold.Deadline - now),
                Count = 1,
                Evidence = "created-by=" + hold.CreatedBy + (string.IsNullOrEmpty(hold.Reason) ? "" : "; reason=" + hold.Reason),
                PolicyMode = mode,
                PolicyProtection = "Manual user hold",
                Log = ShouldLog(hold.Identity, now)
            };
        }

        #endregion

        #region Login and connection checks

        /// <summary>Persistent manual IP/CIDR rules (kind "login" or "spot").</summary>
        internal Decision BlockedIp(SecurityCfg cfg, string address, string kind, double now)
        {
            if (cfg == null || cfg.IpBlockMode == SecurityMode.Off)
            {
                // With blocking Off no rule is even matched.
                return new Decision();
            }
            var ip = NormalizeIp(address);
            // An address that cannot be normalized matches no rule.
            var rule = ip == null ? null : cfg.MatchBlockedIp(ip);
            if (rule == null)
            {
                return new Decision();
            }
            // The kind is part of the identity, so login and spot blocks for one IP are logged
            // separately.
            var identity = "B:" + kind + ":" + ip;
            bool log;
            lock (gate)
            {
                log = ShouldLog(identity, now);
            }
            // The matched rule is appended to the reason; no retry time is given.
            return new Decision { Allowed = cfg.IpBlockMode != SecurityMode.Enforce, Reason = "manual IP block " + rule, Identity = identity, Count = 1, Log = log };
        }

        /// <summary>
        /// Checks a new local Telnet socket before login: a sysop hold on the exact IP, then the
        /// automatic quarantine of the public IP (identity "IQ:").
        /// </summary>
        internal Decision EarlyUserIp(SecurityCfg cfg, string address, double now)
        {
            var ip = NormalizeIp(address);
            if (cfg == null || ip == null)
            {
                // Without a readable address neither the hold nor the quarantine can apply.
                return new Decision();
            }
            lock (gate)
            {
                Prune(now);
                // IP holds follow the quarantine mode, not the login mode.
                var held = HoldDecision(true, ip, cfg.IpQuarantineMode, now);
                // An allowing Observe-mode hold is dropped here, so the quarantine check answers
                // instead.
                if (held != null && !held.Allowed)
                {
                    return held;
                }
            }
            // Only public addresses can be quarantined.
            var publicIp = PublicIp(ip);
            return publicIp == null ? new Decision() : quarantine.Check(cfg, publicIp, now);
        }

        /// <summary>
        /// A login attempt of a local Telnet user after callsign entry: manual callsign hold, then
        /// active cooldowns (with reconnect escalation), then the per-callsign and per-IP attempt
        /// limits, which start a cooldown when passed. Enforced rejections feed the IP quarantine.
        /// </summary>
        internal Decision Login(SecurityCfg cfg, string call, string address, double now)
        {
            if (cfg == null)
            {
                return new Decision();
            }
            // Callsign holds and limits use the base call, so every numeric SSID shares them.
            var baseCall = BaseCall(call);
            // A private or unreadable address gives null, which skips every per-IP step below.
            var ip = PublicIp(address);
            lock (gate)
            {
                Prune(now);
                // Checked first, so a hold answers even in Observe; with LoginMode Off
                // HoldDecision returns null.
                var held = HoldDecision(false, baseCall, cfg.LoginMode, now);
                if (held != null)
                {
                    return held;
                }
                if (cfg.LoginMode == SecurityMode.Off)
                {
                    // Stale login cooldowns are dropped while the protection is Off.
                    ClearKind(LoginKind);
                    return new Decision();
                }
                bool enforce = cfg.LoginMode == SecurityMode.Enforce;
                // Configured window and cooldown are clamped to 1–300 and 1–600 seconds.
                int window = Bound(cfg.LoginWindowSeconds, 1, 300), cooldown = Bound(cfg.LoginCooldownSeconds, 1, 600);
                string callId = "L:" + baseCall, ipId = ip == null ? null : "LI:" + ip;
                Cooldown callCooldown = Active(callId, now), ipCooldown = Active(ipId, now);
                // During a cooldown the attempt is not counted; it only escalates, which is how
                // retries lengthen the penalty.
                if (callCooldown != null || ipCooldown != null)
                {
                    var retry = new Decision { Allowed = !enforce, Count = 1 };
                    if (callCooldown != null) Escalate(cfg, callCooldown, retry, now);
                    if (ipCooldown != null) Escalate(cfg, ipCooldown, retry, now);
                    // The reported cooldown is the one ending later, e.g. a callsign cooldown with
                    // 20 s left beats an IP one with 10 s.
                    var primary = Later(callCooldown, ipCooldown);
                    retry.Reason = primary.Reason;
                    retry.Identity = primary.Identity;
                    retry.RetrySeconds = Seconds(primary.Until - now);
                    retry.Log = ShouldLog(primary.Identity, now);
                    // Only enforced rejections from a public IP reach the quarantine.
                    if (enforce && ip != null)
                    {
                        // Paired penalties and retries belong to the episode of the oldest
                        // active cooldown, so they never count as extra episodes.
                        double first = Math.Min(callCooldown == null ? double.MaxValue : callCooldown.Start, ipCooldown == null ? double.MaxValue : ipCooldown.Start);
                        double last = Math.Max(callCooldown == null ? double.MinValue : callCooldown.Start, ipCooldown == null ? double.MinValue : ipCooldown.Start);
                        quarantine.RejectedPair(cfg, ip, first, last, now);
                    }
                    return retry;
                }
                // Both counters advance even when only one will pass its limit.
                int callCount = Attempt(callId, window, now), ipCount = ipId == null ? 0 : Attempt(ipId, window, now);
                // Example with LoginLimit 5: the sixth attempt inside the window gives a count of
                // 6, which is over.
                bool callOver = callCount > Bound(cfg.LoginLimit, 1, 1000);
                bool ipOver = ipId != null && ipCount > Bound(cfg.IpLoginLimit, 1, 3000);
                if (!callOver && !ipOver)
                {
                    return new Decision { Count = callCount };
                }
                double cap = Bound(cfg.ReconnectMaxPenaltySeconds, 1, 3600);
                Cooldown started = null;
                if (callOver)
                {
                    // Both cooldowns can start in one call; the callsign one is the one reported.
                    started = StartCooldown(callId, LoginKind, ManualUserHold.CallsignKind, baseCall, "login attempts per callsign", now, cooldown, cap);
                }
                if (ipOver)
                {
                    var ipStarted = StartCooldown(ipId, LoginKind, ManualUserHold.IpKind, ip, "login attempts per IP", now, cooldown, cap);
                    started = started ?? ipStarted;
                }
                if (enforce && ip != null)
                {
                    // Any cooldown involved began now, so now is passed as both the first and last
                    // start.
                    quarantine.Rejected(cfg, ip, now, now);
                }
                return new Decision
                {
                    Allowed = !enforce,
                    Reason = started.Reason,
                    Identity = started.Identity,
                    Count = callOver ? callCount : ipCount,
                    RetrySeconds = cooldown,
                    Log = ShouldLog(started.Identity, now)
                };
            }
        }

        /// <summary>
        /// A callsign on the persistent connection block list: always refused, and recorded here
        /// because the caller only logs.
        /// </summary>
        internal Decision PersistentConnectionBlock(string policyCall, string call, string address, string provenance, double now)
        {
            // The identity uses the blocked policy entry, while the connecting call goes to the
            // record as the caller.
            var identity = "CB:" + (policyCall ?? "").Trim().ToUpperInvariant();
            var decision = new Decision { Allowed = false, Reason = "persistent callsign connection block", Identity = identity, Count = 1 };
            lock (gate)
            {
                decision.Log = ShouldLog(identity, now);
            }
            // Recorded on every call as an enforced block; only the log line is rate limited.
            diagnostics.Record("Connection block", SecurityMode.Enforce, decision.Reason, identity, call, "", "",
                NormalizeIp(address) ?? address, provenance, true, 0);
            return decision;
        }

        private static string PasswordKey(Guid listener, string address)
        {
            // All addresses that cannot be normalized share the "unknown" entry for a listener.
            return listener.ToString("N") + "|" + (NormalizeIp(address) ?? "unknown");
        }

        /// <summary>Whether a listener-password retry delay is active for this listener and IP.</summary>
        internal Decision ListenerPasswordStatus(Guid listener, string address, double now)
        {
            var key = PasswordKey(listener, address);
            lock (gate)
            {
                PasswordState state;
                // No state, or a delay already over, means no delay.
                if (!passwords.TryGetValue(key, out state) || state.Until <= now)
                {
                    return new Decision();
                }
                return new Decision { Allowed = false, Reason = "listener password retry delay", Identity = "LP:" + key, RetrySeconds = Seconds(state.Until - now), Count = state.Failures, Log = ShouldLog("LP:" + key, now) };
            }
        }

        /// <summary>
        /// One wrong listener password. Failures from one IP on one listener are shared across
        /// connections for 15 minutes; from the sixth on, a retry delay starts at 60 seconds and
        /// doubles up to 15 minutes.
        /// </summary>
        internal Decision ListenerPasswordFailure(Guid listener, string address, double now)
        {
            var key = PasswordKey(listener, address);
            lock (gate)
            {
                Prune(now);
                PasswordState state;
                // A new state is stored only while the table has room; otherwise it serves this
                // call only.
                if (!passwords.TryGetValue(key, out state))
                {
                    state = new PasswordState { First = now };
                    if (passwords.Count < MaxTracked)
                    {
                        passwords[key] = state;
                    }
                }
                // After 15 minutes the count restarts, but not while a delay is still running.
                if (now - state.First > 900 && state.Until <= now)
                {
                    state.Failures = 0;
                    state.First = now;
                }
                state.Failures = Math.Min(state.Failures + 1, 1000);
                if (state.Failures >= 6)
                {
                    // Sixth failure 60 s, seventh 120, eighth 240, ninth 480, tenth and later 900;
                    // the exponent is capped at 10.
                    state.Until = now + Math.Min(900, 60 * Math.Pow(2, Math.Min(10, state.Failures - 6)));
                }
                // Failures one to five still allow a retry but carry a reason so each is recorded.
                bool delayed = state.Until > now;
                return new Decision
                {
                    Allowed = !delayed,
                    Reason = delayed ? "listener password retry delay" : "incorrect listener password",
                    Identity = "LP:" + key,
                    RetrySeconds = Seconds(state.Until - now),
                    Count = state.Failures,
                    Log = ShouldLog("LP:" + key + (delayed ? ":delay" : ""), now)
                };
            }
        }

        /// <summary>
        /// A correct password forgets failures and any delay for that listener and address.
        /// </summary>
        internal void ListenerPasswordSuccess(Guid listener, string address, double now)
        {
            lock (gate)
            {
                passwords.Remove(PasswordKey(listener, address));
            }
        }

        /// <summary>
        /// Reserves a concurrent local Telnet session. Sessions are counted per base callsign and
        /// per public IP whatever the mode, so sessions admitted while Off or Observe count later.
        /// A session being replaced does not count against its replacement.
        /// </summary>
        internal Decision ReserveReplacingSession(SecurityCfg cfg, Guid id, string call, string address, double now, Guid? replacing)
        {
            var baseCall = BaseCall(call);
            var ip = PublicIp(address);
            lock (gate)
            {
                // Excludes the session's own id, so reserving again does not count it twice, and
                // the session being replaced.
                var others = sessions.Where(x => x.Key != id && (!replacing.HasValue || x.Key != replacing.Value)).Select(x => x.Value).ToArray();
                // Plus one for this session; with SessionLimit 2 and two other G4ABC sessions of
                // any SSID, the count is 3 and over.
                int callCount = others.Count(x => x.Base == baseCall) + 1;
                // A non-public address has no IP count.
                int ipCount = ip == null ? 0 : others.Count(x => x.Ip == ip) + 1;
                var decision = new Decision { Count = callCount };
                // Counting happens in every mode; only the refusal depends on the mode.
                if (cfg != null && cfg.SessionMode != SecurityMode.Off)
                {
                    bool callOver = callCount > Bound(cfg.SessionLimit, 1, 1000);
                    bool ipOver = ip != null && ipCount > Bound(cfg.IpSessionLimit, 1, 3000);
                    if (callOver || ipOver)
                    {
                        decision.Allowed = cfg.SessionMode != SecurityMode.Enforce;
                        decision.Reason = callOver ? "concurrent sessions per callsign" : "concurrent sessions per IP";
                        decision.Identity = callOver ? "C:" + baseCall : "CI:" + ip;
                        decision.Count = callOver ? callCount : ipCount;
                        decision.Log = ShouldLog(decision.Identity, now);
                    }
                }
                // Only admitted sessions are stored, Observe ones included; a full table leaves a
                // new id untracked.
                if (decision.Allowed && (sessions.Count < MaxTracked || sessions.ContainsKey(id)))
                {
                    sessions[id] = new Session { Base = baseCall, Ip = ip };
                }
                return decision;
            }
        }

        /// <summary>
        /// Each reserved session must be released here, since no sweep removes them.
        /// </summary>
        internal void ReleaseSession(Guid id)
        {
            lock (gate)
            {
                sessions.Remove(id);
            }
        }

        #endregion

        #region Spot checks

        /// <summary>Local spot submission by a callsign outside the registered and trusted lists.</summary>
        internal Decision Registration(SecurityCfg cfg, string actor, double now)
        {
            // Registered callsigns skip this check entirely.
            if (cfg == null || cfg.RegistrationMode == SecurityMode.Off || cfg.IsRegistered(actor))
            {
                return new Decision();
            }
            // Keyed by base call, so every SSID of one callsign shares the log slot.
            var identity = "R:" + BaseCall(actor);
            lock (gate)
            {
                return new Decision { Allowed = cfg.RegistrationMode != SecurityMode.Enforce, Reason = "local spot registration required", Identity = identity, Count = 1, Log = ShouldLog(identity, now) };
            }
        }

        /// <summary>Spot warm-up after a local login for callsigns outside the registered lists.</summary>
        internal Decision Probation(SecurityCfg cfg, Guid session, string actor, double loginTime, double now)
        {
            if (cfg == null || cfg.ProbationMode == SecurityMode.Off || cfg.IsRegistered(actor))
            {
                return new Decision();
            }
            // Example: login at 100, ProbationSeconds 60, now 130 leaves 30 seconds of probation.
            double remaining = loginTime + Bound(cfg.ProbationSeconds, 1, 300) - now;
            if (remaining <= 0)
            {
                return new Decision();
            }
            var identity = "P:" + BaseCall(actor);
            lock (gate)
            {
                // The log is rate limited per session, while the identity names the base callsign.
                return new Decision { Allowed = cfg.ProbationMode != SecurityMode.Enforce, Reason = "local spot probation", Identity = identity, RetrySeconds = Seconds(remaining), Count = 1, Log = ShouldLog("P:" + session.ToString("N"), now) };
            }
        }

        /// <summary>Extra evidence against a spot (e.g. an IP lockout match) under the given mode.</summary>
        internal Decision Evidence(SecurityMode mode, string identity, string reason, double now)
        {
            // A mode of Off ignores the evidence.
            if (mode == SecurityMode.Off)
            {
                return new Decision();
            }
            lock (gate)
            {
                return new Decision { Allowed = mode != SecurityMode.Enforce, Reason = reason, Identity = identity, Count = 1, Log = ShouldLog(identity, now) };
            }
        }

        /// <summary>
        /// Spot rate per origin node and base spotter, and per public IP: distinct spots (by key)
        /// in the window; passing a limit starts a cooldown that dropped spots never extend. With
        /// peek the spot is checked without being counted.
        /// </summary>
        internal Decision Spot(SecurityCfg cfg, string node, string actor, string address, string key, bool peek, double now)
        {
            if (cfg == null)
            {
                return new Decision();
            }
            // Only a public address gets a per-IP spot count.
            var ip = PublicIp(address);
            lock (gate)
            {
                Prune(now);
                if (cfg.SpotMode == SecurityMode.Off)
                {
                    // Stale spot cooldowns are dropped while the protection is Off.
                    ClearKind(SpotKind);
                    return new Decision();
                }
                bool enforce = cfg.SpotMode == SecurityMode.Enforce;
                int window = Bound(cfg.SpotWindowSeconds, 1, 300), cooldown = Bound(cfg.SpotCooldownSeconds, 1, 600);
                string spotter = BaseCall(actor);
                // The callsign identity combines origin node and base spotter; a null node gives
                // "S::" plus the call.
                string callId = "S:" + (node ?? "").Trim().ToUpperInvariant() + ":" + spotter, ipId = ip == null ? null : "SI:" + ip;
                var active = Later(Active(callId, now), Active(ipId, now));
                // During a cooldown spots are not counted, so dropped spots never extend it.
                if (active != null)
                {
                    return CooldownDecision(active, enforce, now);
                }
                // Repeats of one key count once; with SpotLimit 10 the eleventh distinct key in
                // the window is over.
                int callCount = Distinct(callId, key, window, peek, now), ipCount = ipId == null ? 0 : Distinct(ipId, key, window, peek, now);
                bool callOver = callCount > Bound(cfg.SpotLimit, 1, 10000);
                bool ipOver = ipId != null && ipCount > Bound(cfg.IpSpotLimit, 1, 10000);
                if (!callOver && !ipOver)
                {
                    return new Decision { Count = callCount };
                }
                // A peek reports the overrun without starting a cooldown.
                if (peek)
                {
                    return new Decision { Allowed = !enforce, Reason = callOver ? "spots per spotter callsign" : "spots per public IP", Identity = callOver ? callId : ipId, Count = callOver ? callCount : ipCount, RetrySeconds = cooldown };
                }
                // Only one cooldown starts, the callsign one when both are over.
                var started = callOver
                    ? StartCooldown(callId, SpotKind, ManualUserHold.CallsignKind, spotter, "spots per spotter callsign", now, cooldown, cooldown)
                    : StartCooldown(ipId, SpotKind, ManualUserHold.IpKind, ip, "spots per public IP", now, cooldown, cooldown);
                var result = CooldownDecision(started, enforce, now);
                // The decision reports the count that passed its limit.
                result.Count = callOver ? callCount : ipCount;
                return result;
            }
        }

        /// <summary>
        /// Spotted-station limits across all spotters: per DX call ("D:"), per call and frequency
        /// rounded to 1 kHz ("Q:"), and per call and normalized comment ("T:").
        /// </summary>
        internal Decision Station(SecurityCfg cfg, string call, double frequency, string comment, string key, bool peek, double now)
        {
            if (cfg == null)
            {
                return new Decision();
            }
            // The DX call is compared trimmed and upper-cased.
            var dx = (call ?? "").Trim().ToUpperInvariant();
            // Only letters and digits are kept, so "cq dx!" and "CQ-DX" both give "CQDX".
            var text = new string((comment ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // Each entry is identity, limit, window and reason; Math.Round rounds halves to even,
            // so 14025.5 gives 14026.
            var checks = new List<Tuple<string, int, int, string>>
            {
                Tuple.Create("D:" + dx, Bound(cfg.StationSpotLimit, 1, 10000), Bound(cfg.StationWindowSeconds, 1, 1200), "spots per DX station"),
                Tuple.Create("Q:" + dx + ":" + Math.Round(frequency).ToString(System.Globalization.CultureInfo.InvariantCulture), Bound(cfg.StationFrequencyLimit, 1, 10000), Bound(cfg.StationFrequencyWindowSeconds, 1, 1200), "repeated station/frequency"),
            };
            // An empty normalized comment adds no comment check.
            if (text.Length > 0)
            {
                // Long comments are cut to 64 characters so identities stay bounded.
                checks.Add(Tuple.Create("T:" + dx + ":" + (text.Length > 64 ? text.Substring(0, 64) : text), Bound(cfg.StationCommentLimit, 1, 10000), Bound(cfg.StationCommentWindowSeconds, 1, 1200), "repeated station/comment"));
            }
            lock (gate)
            {
                Prune(now);
                if (cfg.StationMode == SecurityMode.Off)
                {
                    // Stale station cooldowns are dropped while the protection is Off.
                    ClearKind(StationKind);
                    return new Decision();
                }
                bool enforce = cfg.StationMode == SecurityMode.Enforce;
                int cooldown = Bound(cfg.StationCooldownSeconds, 1, 600);
                Cooldown active = null;
                foreach (var check in checks)
                {
                    // Any active station cooldown answers, reported by the one ending latest.
                    active = Later(active, Active(check.Item1, now));
                }
                if (active != null)
                {
                    return CooldownDecision(active, enforce, now);
                }
                Decision result = null;
                int first = 0;
                foreach (var check in checks)
                {
                    // Every check is counted, even after an earlier one passed its limit, so all
                    // counters stay current.
                    int count = Distinct(check.Item1, key, check.Item3, peek, now);
                    // Only the first check over its limit produces the result.
                    if (count <= check.Item2 || result != null)
                    {
                        // Keeps the count of the earliest check under its limit, normally the "D:"
                        // count.
                        first = first == 0 ? count : first;
                        continue;
                    }
                    if (peek)
                    {
                        result = new Decision { Allowed = !enforce, Reason = check.Item4, Identity = check.Item1, Count = count, RetrySeconds = cooldown };
                        continue;
                    }
                    // The cooldown keys on the check's identity and shows the DX call as its
                    // target.
                    result = CooldownDecision(StartCooldown(check.Item1, StationKind, "Station", dx, check.Item4, now, cooldown, cooldown), enforce, now);
                    result.Count = count;
                }
                return result ?? new Decision { Count = first };
            }
        }

        #endregion

        #region Operator view and actions

        internal SecuritySnapshot Snapshot(SecurityCfg cfg, double now)
        {
            // Diagnostics are read before taking the lock.
            var snapshot = diagnostics.Snapshot();
            // One UTC reading is used so every cooldown row is measured from the same moment.
            var utc = DateTime.UtcNow;
            lock (gate)
            {
                Prune(now);
                // Hold rows show the mode their checks use: IP holds the quarantine mode, callsign
                // holds the login mode.
                var rows = holds.Values.Where(h => h.Deadline > now).Select(h => new SecurityCooldownRow
                {
                    Source = "Sysop manual hold",
                    TargetKind = h.TargetKind,
                    Target = h.Target,
                    Reason = h.Reason,
                    CreatedBy = h.CreatedBy,
                    ExpiresUtc = h.ExpiresUtc,
                    Identity = h.Identity,
                    Mode = (cfg == null ? SecurityMode.Off : h.TargetKind == ManualUserHold.IpKind ? cfg.IpQuarantineMode : cfg.LoginMode).ToString(),
                    EscalationMode = "",
                    RetrySeconds = Seconds(h.Deadline - now),
                    ProposedRetrySeconds = Seconds(h.Deadline - now)
                }).Concat(cooldowns.Values.Where(c => c.Until > now || c.Proposed > now).Select(c => new SecurityCooldownRow
                {
                    Source = c.Kind == LoginKind ? "Login protection" : c.Kind == SpotKind ? "Spot protection" : "Spotted-station protection",
                    TargetKind = c.TargetKind,
                    Target = c.Target,
                    Reason = c.Reason,
                    CreatedBy = "Automatic",
                    ExpiresUtc = utc.AddSeconds(Math.Max(0, c.Until - now)),
                    Identity = c.Identity,
                    Mode = (cfg == null ? SecurityMode.Off : c.Kind == LoginKind ? cfg.LoginMode : c.Kind == SpotKind ? cfg.SpotMode : cfg.StationMode).ToString(),
                    EscalationMode = c.Kind == LoginKind && cfg != null ? cfg.ReconnectEscalationMode.ToString() : "",
                    RetrySeconds = Seconds(c.Until - now),
                    ProposedRetrySeconds = Seconds(c.Proposed - now)
                })).OrderByDescending(r => Math.Max(r.RetrySeconds, r.ProposedRetrySeconds)).ThenBy(r => r.Identity, StringComparer.Ordinal).ToArray();
                // The count includes every active row, even beyond the 200 listed.
                snapshot.ActiveCooldownCount = rows.Length;
                snapshot.Cooldowns = rows.Take(200).ToArray();
                snapshot.TrackedSessions = sessions.Count;
            }
            // The quarantine snapshot is taken outside the lock.
            snapshot.Quarantines = quarantine.Snapshot(cfg, now);
            return snapshot;
        }

        internal ManualUserHold[] ManualHolds(double now)
        {
            lock (gate)
            {
                // Copies are shallow clones with RetrySeconds filled in, so callers do not change
                // the stored holds.
                return holds.Values.Where(h => h.Deadline > now).Select(h => h.Copy(now)).ToArray();
            }
        }

        /// <summary>
        /// Sets (or replaces) a hold of 60 to 86400 seconds on a normalized target, then saves
        /// the change; a failed save throws after the hold is in place in memory.
        /// </summary>
        internal void SetManualHold(bool ip, string target, int seconds, string reason, string createdBy, double now, DateTime utc)
        {
            // 60 to 86400 seconds is 1 to 1440 minutes, as the message says.
            if (seconds < 60 || seconds > 86400)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds), "Use a hold of 1 to 1440 minutes.");
            }
            // Control characters are removed, the first 256 kept, and the result trimmed.
            var cleaned = new string((reason ?? "").Where(c => !char.IsControl(c)).Take(256).ToArray()).Trim();
            // Expires is wall-clock ticks for the checkpoint and Deadline monotonic seconds for
            // the checks; 3600 seconds adds 36,000,000,000 ticks.
            var hold = new ManualUserHold
            {
                TargetKind = ip ? ManualUserHold.IpKind : ManualUserHold.CallsignKind,
                Target = target,
                Reason = cleaned,
                CreatedBy = createdBy ?? "",
                Expires = utc.Ticks + seconds * TimeSpan.TicksPerSecond,
                Deadline = now + seconds
            };
            lock (gate)
            {
                Prune(now);
                // At most 4096 holds; replacing an existing one is allowed at the limit.
                if (holds.Count >= 4096 && !holds.ContainsKey(HoldKey(ip, target)))
                {
                    throw new InvalidOperationException("Too many manual holds are active.");
                }
                // The target is used as given, so it must already be the normalized IP or base
                // call the checks look up.
                holds[HoldKey(ip, target)] = hold;
            }
            Log.Warn("Sysop manual hold set: kind=" + hold.TargetKind + ", target=" + target + ", seconds=" + seconds + ", created-by=" + hold.CreatedBy + ".");
            // Saving happens outside the lock; an exception reaches the caller with the hold
            // already in place.
            SaveOperatorChange?.Invoke();
        }

        internal bool ClearManualHold(bool ip, string target, double now)
        {
            bool removed;
            lock (gate)
            {
                ManualUserHold hold;
                // True only for a hold still active; an expired entry is removed without a log
                // line or save.
                removed = holds.TryGetValue(HoldKey(ip, target), out hold) && hold.Deadline > now;
                holds.Remove(HoldKey(ip, target));
            }
            if (removed)
            {
                Log.Warn("Sysop manual hold cleared: kind=" + (ip ? ManualUserHold.IpKind : ManualUserHold.CallsignKind) + ", target=" + target + ".");
                SaveOperatorChange?.Invoke();
            }
            return removed;
        }

        internal bool ClearQuarantine(string address)
        {
            // Only public addresses can have a quarantine to clear.
            var ip = PublicIp(address);
            if (ip == null || !quarantine.Clear(ip))
            {
                return false;
            }
            Log.Warn("IP quarantine cleared by sysop: ip=" + ip + ".");
            SaveOperatorChange?.Invoke();
            return true;
        }

        /// <summary>Clears a quarantine only if it still has the deadline the operator inspected.</summary>
        internal bool ClearInspectedQuarantine(SecurityIpLookup inspected, double now)
        {
            // Without an inspected deadline and address there is nothing to compare.
            if (inspected == null || !inspected.QuarantineDeadline.HasValue || inspected.Address == null
                || !quarantine.ClearActive(inspected.Address, inspected.QuarantineDeadline.Value, now))
            {
                return false;
            }
            Log.Warn("IP quarantine cleared by sysop: ip=" + inspected.Address + ".");
            SaveOperatorChange?.Invoke();
            return true;
        }

        /// <summary>
        /// How the current IP rules treat one address; the inbound rule comes from the caller
        /// because it may live in the legacy lockout files. Throws for anything but one address.
        /// </summary>
        internal SecurityIpLookup Lookup(SecurityCfg cfg, string address, string inboundRule, SecurityMode inboundMode, bool inboundFromLegacyFiles, double now)
        {
            // The address must normalize to a single address.
            var ip = NormalizeIp(address);
            if (ip == null)
            {
                // Thrown for anything that is not one address.
                throw new ArgumentException("Enter a single IPv4 or IPv6 address.");
            }
            var publicIp = PublicIp(ip);
            // Manual rules are matched against every readable address; quarantine applies only to
            // public ones.
            var result = new SecurityIpLookup
            {
                Address = ip,
                ManualRule = cfg.MatchBlockedIp(ip),
                ManualRuleMode = cfg.IpBlockMode,
                InboundRule = inboundRule,
                InboundMode = inboundMode,
                InboundFromLegacyFiles = inboundFromLegacyFiles,
                TemporaryMode = cfg.IpQuarantineMode,
                QuarantineEligibleAddress = publicIp != null
            };
            lock (gate)
            {
                ManualUserHold hold;
                // IP holds are keyed by the normalized address, as in EarlyUserIp.
                if (holds.TryGetValue(HoldKey(true, ip), out hold) && hold.Deadline > now)
                {
                    result.ManualHold = hold.Copy(now);
                }
            }
            // No quarantine is reported for a non-public address or while quarantine is Off.
            var deadline = publicIp == null || cfg.IpQuarantineMode == SecurityMode.Off ? null : quarantine.PeekDeadline(publicIp, now);
            if (deadline.HasValue)
            {
                result.QuarantineDeadline = deadline;
                // Expiry is estimated from the current wall clock plus the remaining monotonic
                // time.
                result.QuarantineExpiresUtc = DateTime.UtcNow.AddSeconds(deadline.Value - now);
            }
            return result;
        }

        #endregion

        #region Checkpoint

        internal SecurityCheckpoint CaptureState(SecurityCfg cfg, Guid instance, double now, DateTime utc)
        {
            SecurityCooldownState[] cooldownRows;
            ManualUserHold[] holdRows;
            lock (gate)
            {
                // Pruning first keeps expired entries out of the checkpoint.
                Prune(now);
                // Cooldowns alive only through Proposed are kept, so observed escalation survives
                // a restart.
                cooldownRows = cooldowns.Values.Where(c => c.Until > now || c.Proposed > now).Select(c => new SecurityCooldownState
                {
                    Identity = c.Identity,
                    Kind = c.Kind,
                    TargetKind = c.TargetKind,
                    Target = c.Target,
                    Reason = c.Reason,
                    Start = SecurityCheckpointTime.Save(c.Start, now, utc),
                    Until = SecurityCheckpointTime.Save(c.Until, now, utc),
                    Proposed = SecurityCheckpointTime.Save(c.Proposed, now, utc),
                    Cap = SecurityCheckpointTime.Save(c.Cap, now, utc)
                }).ToArray();
                // Holds go as copies and keep their original Expires ticks.
                holdRows = holds.Values.Where(h => h.Deadline > now).Select(h => h.Copy(now)).ToArray();
            }
            // Without configuration no quarantines are captured.
            return new SecurityCheckpoint
            {
                Version = SecurityCheckpoint.CurrentVersion,
                Instance = instance.ToString("D"),
                Captured = utc.Ticks,
                Quarantines = cfg == null ? new SecurityIpState[0] : quarantine.CaptureState(cfg, now, utc),
                Cooldowns = cooldownRows,
                Holds = holdRows
            };
        }

        /// <summary>
        /// Rebuilds admission state from a checkpoint of this instance, keeping original
        /// deadlines. Anything malformed or out of range rejects the whole checkpoint.
        /// </summary>
        internal static SecurityAdmission RestoreState(SecurityCheckpoint state, SecurityCfg cfg, Guid instance, double now, DateTime utc)
        {
            // Only a checkpoint of this version and this instance is accepted.
            if (state == null || state.Version != SecurityCheckpoint.CurrentVersion || state.Instance != instance.ToString("D"))
            {
                throw new InvalidDataException("Security checkpoint version or identity is incompatible.");
            }
            long captured = state.Captured;
            // The capture time must be positive and at most one day ahead of the current wall
            // clock.
            if (captured <= 0 || captured > utc.Ticks + TimeSpan.TicksPerDay)
            {
                throw new InvalidDataException("Security checkpoint capture time is invalid.");
            }
            var cooldownRows = state.Cooldowns ?? new SecurityCooldownState[0];
            var holdRows = state.Holds ?? new ManualUserHold[0];
            // Size limits match those of the live tables.
            if (cooldownRows.Length > MaxTracked || holdRows.Length > 4096 || (state.Quarantines != null && state.Quarantines.Length > TimedIpQuarantine.Capacity))
            {
                throw new InvalidDataException("Security checkpoint holds too many entries.");
            }
            // A fresh instance: counters, sessions and log times start empty.
            var admission = new SecurityAdmission();
            if (cfg != null)
            {
                // Quarantines are restored only with configuration, measured from the capture
                // time.
                admission.quarantine.RestoreState(state.Quarantines ?? new SecurityIpState[0], cfg, captured, now, utc);
            }
            foreach (var row in cooldownRows)
            {
                // A missing identity, an unknown kind or a zero time rejects the whole checkpoint.
                if (row == null || string.IsNullOrEmpty(row.Identity) || row.Identity.Length > 600
                    || (row.Kind != LoginKind && row.Kind != SpotKind && row.Kind != StationKind)
                    || row.Start == 0 || row.Until == 0 || row.Cap == 0)
                {
                    throw new InvalidDataException("Invalid cooldown checkpoint.");
                }
                // Each stored time is checked against the capture time before use.
                SecurityCheckpointTime.Validate(row.Start, captured, 24 * 60 * 60 * 2, 5);
                SecurityCheckpointTime.Validate(row.Until, captured, 24 * 60 * 60 * 2, 60 * 60 + 5);
                SecurityCheckpointTime.Validate(row.Proposed, captured, 24 * 60 * 60 * 2, 60 * 60 + 5);
                SecurityCheckpointTime.Validate(row.Cap, captured, 24 * 60 * 60 * 2, 60 * 60 + 5);
                // A cooldown whose deadlines have both passed by the wall clock is skipped.
                if (row.Until <= utc.Ticks && row.Proposed <= utc.Ticks)
                {
                    continue;
                }
                admission.cooldowns[row.Identity] = new Cooldown
                {
                    Identity = row.Identity,
                    Kind = row.Kind,
                    TargetKind = row.TargetKind ?? "",
                    Target = row.Target ?? "",
                    Reason = row.Reason ?? "",
                    Start = SecurityCheckpointTime.Load(row.Start, now, utc),
                    Until = SecurityCheckpointTime.Load(row.Until, now, utc),
                    Proposed = row.Proposed == 0 ? double.NegativeInfinity : SecurityCheckpointTime.Load(row.Proposed, now, utc),
                    Cap = SecurityCheckpointTime.Load(row.Cap, now, utc)
                };
            }
            foreach (var row in holdRows)
            {
                // Kind, target and text lengths are checked, matching the limits SetManualHold
                // produces.
                if (row == null || (row.TargetKind != ManualUserHold.IpKind && row.TargetKind != ManualUserHold.CallsignKind)
                    || string.IsNullOrEmpty(row.Target) || row.Target.Length > 64 || row.Expires == 0
                    || (row.Reason ?? "").Length > 256 || (row.CreatedBy ?? "").Length > 256)
                {
                    throw new InvalidDataException("Invalid manual hold checkpoint.");
                }
                SecurityCheckpointTime.Validate(row.Expires, captured, 24 * 60 * 60 * 2, 24 * 60 * 60 + 5);
                // A hold already expired by the wall clock is skipped.
                if (row.Expires <= utc.Ticks)
                {
                    continue;
                }
                row.Reason = row.Reason ?? "";
                row.CreatedBy = row.CreatedBy ?? "";
                // Deadline is rebuilt from the stored Expires, so a restart never lengthens a
                // hold.
                row.Deadline = SecurityCheckpointTime.Load(row.Expires, now, utc);
                // The restored row object itself becomes the stored hold.
                admission.holds[HoldKey(row.TargetKind == ManualUserHold.IpKind, row.Target)] = row;
            }
            return admission;
        }

        #endregion
    }
}

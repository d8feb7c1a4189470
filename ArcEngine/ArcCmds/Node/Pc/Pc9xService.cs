/*
 * Runs the PC9x side of cluster node links (PC92 topology frames, PC93 messages and PC61 spots)
 * alongside legacy PCxx traffic. Process is the entry point for queued inbound lines: it keeps one
 * Peer session per connection, feeds PC92 frames into a bounded Pc92Topology graph, relays lines
 * with their hop count reduced, and hands legacy lines to the existing command classes. Project
 * mirrors the graph as synthetic ArcConnect children of direct connections, and Outbound rewrites
 * each outgoing line for its target. Tick drives keepalives, configuration export, expiry and
 * projection, while the public address is refreshed on a background task.
 */
using ArcEngine.ArcCmds.AnnWx;
using ArcEngine.ArcCmds.Dx;
using ArcEngine.ArcObjs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace ArcEngine.ArcCmds.Node.Pc;
/// <summary>
/// All dictionaries and counters are used under gate. The exceptions are hasPeers, which is
/// volatile, and the address-refresh fields, which RefreshPublicAddress uses before Tick takes the
/// lock; the interlocked addressRefreshRunning flag allows only one background lookup at a time.
/// </summary>
internal sealed class Pc9xService
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// IsFallbackNotice matches this exact text without regard to case, and ShouldQueue accepts it
    /// even when PC9x is inactive, so a peer's fallback notice always reaches Process.
    /// </summary>
    internal const string OldstyleNotice = "Reseting to oldstyle routing because login call not sent in any pc92";
    internal static bool IsFallbackNotice(string line) => string.Equals(line, OldstyleNotice, StringComparison.OrdinalIgnoreCase);
    private readonly ObjectManager om;
    /// <summary>
    /// Single monitor serializing Process, the body of Tick, Outbound, SendUserMessage and every
    /// status query; C# lock is re-entrant, so nested calls such as NetworkSnapshot calling
    /// IsNegotiatedPeer don't deadlock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Random.Next has an exclusive upper bound, so this starts between 1 and 999; SendUserMessage
    /// wraps it from 999 back to 1 after each chat message.
    /// </summary>
    private int chatSerial = new Random(Guid.NewGuid().GetHashCode()).Next(1, 1000);
    /// <summary>
    /// Keyed by connection Id; GetPeer replaces an entry whose session version no longer matches
    /// the connection's PcxxSessionVersion and refuses new entries at 256.
    /// </summary>
    private readonly Dictionary<Guid, Peer> peers = new();
    private readonly Pc92IdGenerator ids = new();
    /// <summary>
    /// Duplicate-suppression keys mapped to their expiry time, which is 15 minutes after first
    /// sight; Remember prunes expired keys on each call and caps the set at 8192.
    /// </summary>
    private readonly Dictionary<string, DateTime> seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Last configuration payload announced per origin call (only this node's call is put here), so
    /// ExportChanges can send A/D deltas instead of a full C.
    /// </summary>
    private readonly Dictionary<string, string> exported = new(StringComparer.Ordinal);
    /// <summary>
    /// Every synthetic node and user created by the projection, keyed by Id; NodeReachability skips
    /// these and CanPublishProjection reports them as not publishable.
    /// </summary>
    private readonly Dictionary<Guid, ArcConnect> projected = new();
    /// <summary>
    /// PC11 spots from legacy links held for two seconds under their event key, so a matching PC61
    /// arriving in that window can replace them.
    /// </summary>
    private readonly Dictionary<string, WaitingPc11> waitingPc11 = new(StringComparer.Ordinal);
    /// <summary>
    /// Because projectedDirectKey starts null and the direct key is always a joined string, the
    /// first Project call never takes its early return.
    /// </summary>
    private long projectedViewVersion = -1;
    /// <summary>
    /// Replaced on every Project call that gets past the early return; IdentityHere and
    /// IdentityVersion read it instead of the live topology.
    /// </summary>
    private Dictionary<string, string> projectionIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// The topology gets this node's call, 4096 and a three-hour span. If the configured value is a
    /// public IP literal, nextAddressRefresh becomes MaxValue and no timed refresh runs until the
    /// setting changes; otherwise the first refresh is due after 60 minutes for an empty setting
    /// and after 15 for anything else.
    /// </summary>
    internal Pc9xService(ObjectManager owner) { om = owner; topology = new Pc92Topology(owner.ThisNode.Call, 4096, TimeSpan.FromHours(3)); addressSetting = (owner.ArcServerCfg.PcxxCfg.Pc9xPublicIpv4Address ?? string.Empty).Trim(); nextAddressRefresh = PublicAddress(addressSetting) == null ? DateTime.UtcNow.AddMinutes(addressSetting.Length == 0 ? 60 : 15) : DateTime.MaxValue; }
    /// <summary>
    /// Waits at most five seconds on the asynchronous lookup; on timeout the wait handle is closed
    /// and a TimeoutException is thrown, which RefreshPublicAddress turns into a warning.
    /// </summary>
    internal static IPAddress[] LookupHostAddresses(string host)
    {
        var lookup = Dns.BeginGetHostAddresses(host, null, null);
        if (!lookup.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5))) { lookup.AsyncWaitHandle.Close(); throw new TimeoutException("DNS lookup timed out."); }
        try { return Dns.EndGetHostAddresses(lookup); } finally { lookup.AsyncWaitHandle.Close(); }
    }
    /// <summary>
    /// A trailing dot is removed first, and a value that is already a public address is returned in
    /// normalized form. Anything that isn't a DNS hostname yields null. Otherwise the resolved
    /// public addresses are deduplicated and sorted with IPv4 (no colon) first, then ordinally. If
    /// the lookup gives IPv4 A and C and IPv6 B, the order is A, C, B; with current C the answer
    /// stays C, otherwise it is A, so a round-robin name does not switch addresses on every
    /// refresh.
    /// </summary>
    internal static string ResolvePublicAddress(string value, string current, Func<string, IPAddress[]> lookup)
    {
        string candidate = (value ?? string.Empty).Trim().TrimEnd('.');
        if (PublicAddress(candidate) is { } exact) return exact;
        if (candidate.Length == 0 || Uri.CheckHostName(candidate) != UriHostNameType.Dns)
            return null;
        string[] candidates = (lookup(candidate) ?? Array.Empty<IPAddress>()).Select(a => PublicAddress(a == null ? null : a.ToString())).Where(a => a != null).Distinct(StringComparer.Ordinal).OrderBy(a => a.IndexOf(':') >= 0 ? 1 : 0).ThenBy(a => a, StringComparer.Ordinal).ToArray();
        string retained = PublicAddress(current);
        return retained != null && candidates.Contains(retained, StringComparer.Ordinal)
            ? retained
            : candidates.FirstOrDefault();
    }
    /// <summary>
    /// Called by Tick before it takes the lock. It does nothing until the setting changes or the
    /// timer falls due, applies a literal public address at once, and starts at most one background
    /// lookup for a hostname or for automatic detection.
    /// </summary>
    private void RefreshPublicAddress(DateTime now)
    {
        string setting = (om.ArcServerCfg.PcxxCfg.Pc9xPublicIpv4Address ?? string.Empty).Trim();
        bool changed = !string.Equals(setting, addressSetting, StringComparison.OrdinalIgnoreCase);
        if (!changed && now < nextAddressRefresh) return;
        addressSetting = setting;
        // A configured public literal is applied immediately, clears the remembered failure and
        // stops timed refreshes; it is logged only when the setting changed or the node held a
        // different address.
        if (PublicAddress(setting) is { } configured) { if (changed || !string.Equals(om.ThisNode.IpAddress, configured, StringComparison.Ordinal)) Log.Info("PC9X public address source=configured-ip address=" + configured); om.ThisNode.IpAddress = configured; lastAddressFailure = null; nextAddressRefresh = DateTime.MaxValue; return; }
        bool hasDnsName = setting.Length > 0 && Uri.CheckHostName(setting.TrimEnd('.')) == UriHostNameType.Dns;
        // Text that is neither a public literal nor a hostname warns only when it first appears,
        // then is checked again every 15 minutes without touching the current address.
        if (setting.Length > 0 && !hasDnsName)
        {
            if (changed) WarnAddress("Configured PC9X public address is neither a public IP address nor a valid hostname.");
            nextAddressRefresh = now.AddMinutes(15); return;
        }
        // If a lookup is already running, this returns without moving nextAddressRefresh, so a
        // later Tick tries again after that lookup has finished.
        if (Interlocked.CompareExchange(ref addressRefreshRunning, 1, 0) != 0) return;
        // The setting and the change flag are copied into locals for the background closure,
        // because addressSetting can change before the task runs.
        string requested = setting; bool reportResolution = changed;
        // The next refresh is scheduled before the lookup starts, so the Ticks that follow don't
        // start a second one: 15 minutes for a hostname, 60 for automatic detection.
        nextAddressRefresh = now.AddMinutes(hasDnsName ? 15 : 60);
        Task.Factory.StartNew(() =>
        {
            try
            {
                // An empty setting asks UtilsWeb.GetMyIpAddress and keeps only a public IPv4
                // result; a hostname is resolved with a preference for the address the node
                // already has.
                string resolved = requested.Length == 0 ? PublicIpv4(ArcShared.ArcUtils.UtilsWeb.GetMyIpAddress()) : ResolvePublicAddress(requested, om.ThisNode.IpAddress, LookupHostAddresses);
                // If the configuration changed while the lookup ran, the result is discarded; the
                // next Tick sees the change and starts over.
                if (!string.Equals(requested, (om.ArcServerCfg.PcxxCfg.Pc9xPublicIpv4Address ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return;
                // A null result leaves om.ThisNode.IpAddress unchanged, so the last good address
                // stays in use.
                if (resolved == null) { WarnAddress("PC9X public hostname resolution returned no publicly routable address; retaining the last valid address."); return; }
                lastAddressFailure = null;
                if (!string.Equals(resolved, om.ThisNode.IpAddress, StringComparison.Ordinal)) { om.ThisNode.IpAddress = resolved; Log.Info("PC9X public address source=" + (requested.Length == 0 ? "automatic" : "configured-hostname") + " address=" + resolved); }
                else if (reportResolution && requested.Length > 0) Log.Info("PC9X public address source=configured-hostname address=" + resolved);
            }
            catch (Exception ex) { WarnAddress("PC9X public address refresh failed; retaining the last valid address: " + ex.Message); }
            finally { Interlocked.Exchange(ref addressRefreshRunning, 0); }
        }, CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Default);
    }
    /// <summary>
    /// Suppresses repeats of the warning just logged; a successful refresh clears
    /// lastAddressFailure, so the same failure is logged again after a recovery.
    /// </summary>
    private void WarnAddress(string message) { if (string.Equals(lastAddressFailure, message, StringComparison.Ordinal)) return; lastAddressFailure = message; Log.Warn(message); }
    internal bool Allowed(ArcConnect connection) => TryEligibility(connection, out _);
    internal string Eligibility(ArcConnect connection) { TryEligibility(connection, out string status); return status; }
    /// <summary>
    /// The checks run in a fixed order: the two global switches, then a missing transport, then a
    /// mutually negotiated ARC6 link, then the transport type. The status string is what
    /// Eligibility shows, for example "omitted (outgoing transport is X)" for an outgoing
    /// connection of type X.
    /// </summary>
    private bool TryEligibility(ArcConnect connection, out string status)
    {
        if (!om.ArcServerCfg.PcxxCfg.EnablePc9x) { status = "omitted (PC9x is disabled)"; return false; }
        if (!om.ArcServerCfg.PcxxCfg.EnableNodeUserProtocol) { status = "omitted (node/user protocol is disabled)"; return false; }
        if (connection == null || connection.Io == null || connection.Io.IoCfg == null) { status = "omitted (no connection transport)"; return false; }
        if (connection.ArxPc9xSelected) { status = "advertised (mutually negotiated ARC6 transport)"; return true; }
        var outgoing = connection.Io.IoCfg as ArcInterfaces.Io.ClientIoCfg;
        var incoming = connection.Io.IoCfg as ArcShared.ServerIoCfg;
        // For outgoing connections the boolean comes from the status text, so only the exact
        // "advertised" text returns true.
        if (outgoing != null) { status = outgoing.Type == ArcInterfaces.Io.ClientIoType.PCxx ? "advertised" : "omitted (outgoing transport is " + outgoing.Type + ")"; return status == "advertised"; }
        if (incoming != null)
        {
            if (incoming.Type == ArcInterfaces.Io.ServerIoType.PCxx) { status = "advertised"; return true; }
            // ARC4 listeners advertise PC9x for an ordinary PCxx login, but not once the peer has
            // chosen the legacy ARC4 protocol.
            if ((incoming.Type == ArcInterfaces.Io.ServerIoType.Arc4Active || incoming.Type == ArcInterfaces.Io.ServerIoType.Arc4Passive) && !connection.LegacyArc4Protocol) { status = "advertised (ordinary PCxx login on ARC4-compatible listener)"; return true; }
            if (connection.LegacyArc4Protocol) { status = "omitted (peer selected legacy ARC4 protocol)"; return false; }
            status = "omitted (incoming transport is " + incoming.Type + ")"; return false;
        }
        status = "omitted (unknown connection transport)"; return false;
    }
    /// <summary>
    /// Stays true while any peer session exists, even after PC9x is switched off in the
    /// configuration, so existing sessions are still processed and cleaned up.
    /// </summary>
    internal bool Active => hasPeers || om.ArcServerCfg.PcxxCfg.EnablePc9x && om.ArcServerCfg.PcxxCfg.EnableNodeUserProtocol;
    internal string Banner(ArcConnect connection) => PcxxVersionIdentity.Banner(ArcShared.ArcUtils.UtilsVersion.LongVersion, connection.LocalPcxxIdentityCode, Allowed(connection));
    /// <summary>
    /// Volatile because ShouldQueue reads Active through this field before Process takes the lock.
    /// </summary>
    volatile bool hasPeers;
    /// <summary>
    /// Decides from the first four characters whether Process should see a line; null lines and
    /// lines shorter than four characters are rejected, and the fallback notice is accepted even
    /// while the service is inactive.
    /// </summary>
    internal bool ShouldQueue(string line)
    {
        if (IsFallbackNotice(line)) return true;
        if (!Active || line == null || line.Length < 4) return false;
        string h = line.Substring(0, 4);
        return h == "PC11" || h == "PC16" || h == "PC17" || h == "PC19" || h == "PC21" || h == "PC18" || h == "PC20" || h == "PC22" || h == "PC92" || h == "PC93" || h == "PC61" || h == "PC10" || h == "PC12" || h == "PC73";
    }
    /// <summary>
    /// Reuses the entry only while its session version matches the connection's current one. A
    /// stale entry goes through Remove, which drops its held spots and topology link, before a
    /// fresh session is made. Returns null at 256 peers, and Process counts that as Capacity.
    /// </summary>
    private Peer GetPeer(ArcConnect c, DateTime now)
    {
        if (peers.TryGetValue(c.Id, out Peer existing) && existing.Session.Version == c.PcxxSessionVersion) return existing;
        if (existing != null) Remove(existing);
        if (peers.Count >= 256) { return null; }
        existing = new Peer { Connection = c, Session = new Pc9xSession(c.PcxxSessionVersion, Allowed(c), now) };
        peers[c.Id] = existing; hasPeers = true; return existing;
    }
    /// <summary>
    /// Drops held PC11 spots that came from this connection's session, closes the session, releases
    /// its topology link if one was taken, and recomputes hasPeers.
    /// </summary>
    private void Remove(Peer p)
    {
        foreach (string key in waitingPc11.Where(item => item.Value.Command.Requester == p.Connection && item.Value.Command.PcxxSessionVersion == p.Session.Version).Select(item => item.Key).ToArray()) waitingPc11.Remove(key);
        p.Session.Close(); if (p.GraphToken != 0) topology.Disconnect(p.Connection.Call, p.GraphToken); peers.Remove(p.Connection.Id); hasPeers = peers.Count != 0;
    }
    /// <summary>
    /// A peer is live only while its session is still the connection's current one and the
    /// connection is connected and signed in.
    /// </summary>
    private bool Live(Peer p) => p.Connection.IsCurrentPcxxSession(p.Session.Version) && p.Connection.Io != null && p.Connection.Io.IsConnected && p.Connection.SignedIn;
    /// <summary>
    /// Empty or null lines, such as a failed New92, are skipped, so callers can pass the builder's
    /// result straight in.
    /// </summary>
    private void Send(Peer p, string line) { if (!string.IsNullOrEmpty(line) && Live(p)) { p.Connection.Send(line); Forwarded++; } }
    private string New92(string operation, string payload, DateTime now) => New92(om.ThisNode.Call, operation, payload, now);
    /// <summary>
    /// Builds "PC92^origin^id^op^payload^H99^", for example "PC92^N^id^K^a^b^H99^" for op K with
    /// payload "a^b". An invalid origin counts Malformed and an exhausted id generator counts
    /// Capacity. The packet is parsed back before it is returned, so a line Pc92Frame would reject
    /// is never sent and is counted as Malformed.
    /// </summary>
    private string New92(string origin, string operation, string payload, DateTime now)
    {
        if (!Pc92Frame.IsCall(origin)) { Malformed++; return null; }
        if (!ids.TryNext(now, out string id)) { Capacity++; return null; }
        string packet = "PC92^" + origin + "^" + id + "^" + operation + "^" + payload + "^H99^";
        return Pc92Frame.TryParse(packet, out _, out _) ? packet : ((Func<string>)(() => { Malformed++; return null; }))();
    }
    /// <summary>
    /// The payload is the keepalive identity, then the number of direct node connections other than
    /// this node, then the local user count. A public address is appended with its colons turned
    /// into commas; the configured literal is preferred over the node's current address.
    /// </summary>
    private string Keepalive(Peer peer, DateTime now)
    {
        string payload = PcxxVersionIdentity.KeepaliveIdentity(om.ThisNode.Call, peer.Connection.LocalPcxxIdentityCode, typeof(Pc9xService).Assembly.GetName().Version.Build) + "^" + Direct().Count(c => IsNode(c) && !IsOwnCall(c)).ToString(CultureInfo.InvariantCulture) + "^" + LocalUsers().Length.ToString(CultureInfo.InvariantCulture);
        string address = PublicAddress(om.ArcServerCfg.PcxxCfg.Pc9xPublicIpv4Address) ?? PublicAddress(om.ThisNode.IpAddress);
        if (address != null) payload += "^" + address.Replace(':', ',');
        return New92("K", payload, now);
    }
    internal static string PublicIpv4(string value) => Pc92Frame.PublicIpv4(value);
    internal static string PublicAddress(string value) => Pc92Frame.PublicAddress(value);
    /// <summary>
    /// Announces the peer with an A frame carrying "5" plus the peer's call, the prefix
    /// LocalConfigurationPayload gives to modern node neighbours, then sends a keepalive.
    /// </summary>
    private void SendInitialConfiguration(Peer p, DateTime now) { Send(p, New92("A", "^5" + p.Connection.Call, now)); Send(p, Keepalive(p, now)); }
    /// <summary>
    /// Only signed-in, visible and connected children of this node count as direct;
    /// NodeReachability, Project and LocalUsers all start from this list.
    /// </summary>
    private ArcConnect[] Direct() => om.ThisNode.ArcConnects.Values.Where(c => c.SignedIn && c.IsVisible && c.Io != null && c.Io.IsConnected).ToArray();
    private static bool IsNode(ArcConnect c) => c.ConnectState == ArcInterfaces.ConnectStateType.ArxNode || c.ConnectState == ArcInterfaces.ConnectStateType.PcxxNode || c.ConnectState == ArcInterfaces.ConnectStateType.Pc92Node;
    private bool IsOwnCall(ArcConnect c) => string.Equals(c.Call, om.ThisNode.Call, StringComparison.Ordinal);
    /// <summary>
    /// Users are non-node and non-receive-only connections with a valid call other than this
    /// node's, each call listed once.
    /// </summary>
    private string[] LocalUsers() => Direct().Where(c => !IsNode(c) && c.ConnectState != ArcInterfaces.ConnectStateType.RcvOnly && !IsOwnCall(c)).Select(c => c.Call).Where(Pc92Frame.IsCall).Distinct(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// The slot is "1" plus the call, for example "1X" for user X with no endpoint; with an
    /// endpoint it becomes "1X:" plus the normalized IP, and any colons in an IPv6 endpoint are
    /// turned into commas.
    /// </summary>
    private string LocalUserSlot(ArcConnect user)
    {
        string endpoint = Pc9xMessage.NormalizeIp(user.Io == null ? null : user.Io.EndPoint);
        return ("1") + user.Call + (endpoint == null ? "" : ":" + endpoint.Replace(':', ','));
    }
    /// <summary>
    /// Makes one slot per call; when a call has several connections, a slot with an endpoint is
    /// preferred, then the ordinally smallest.
    /// </summary>
    private string[] LocalUserSlots() => Direct().Where(c => !IsNode(c) && c.ConnectState != ArcInterfaces.ConnectStateType.RcvOnly && !IsOwnCall(c) && Pc92Frame.IsCall(c.Call)).GroupBy(c => c.Call, StringComparer.Ordinal).Select(g => g.Select(LocalUserSlot).OrderByDescending(s => s.Contains(':')).ThenBy(s => s, StringComparer.Ordinal).First()).ToArray();

    /// <summary>
    /// Returns the sender's normalized IP only when the requester is the sender, the message starts
    /// at this node and the requester is a telnet, ARX client or AGW/BPQ user; otherwise it returns
    /// an empty string.
    /// </summary>
    private string LocalMessageIp(NodeUserCmd cmd, string from, string origin)
    {
        var requester = cmd.Requester;
        if (requester == null || requester.Call != from || origin != om.ThisNode.Call || (requester.ConnectState != ArcInterfaces.ConnectStateType.TelnetUser && requester.ConnectState != ArcInterfaces.ConnectStateType.ArxClient && requester.ConnectState != ArcInterfaces.ConnectStateType.AgwBpqUser)) return "";
        string endpoint = requester.Io == null ? null : requester.Io.EndPoint;
        return Pc9xMessage.NormalizeIp(endpoint) ?? "";
    }
    /// <summary>
    /// Modern covers both the Negotiating and Pc9x modes of the connection's current session; a
    /// missing or stale Peer counts as legacy.
    /// </summary>
    private bool Modern(ArcConnect c) => peers.TryGetValue(c.Id, out Peer p) && p.Session.Version == c.PcxxSessionVersion && (p.Session.Mode == Pc9xMode.Pc9x || p.Session.Mode == Pc9xMode.Negotiating);
    /// <summary>
    /// Connections that aren't eligible for PC9x are always ready. Eligible ones become ready only
    /// after the current session completes its handshake, and until then they are left out of the
    /// configuration and get no legacy topology lines.
    /// </summary>
    private bool ReadyForTopology(ArcConnect c) => !Allowed(c) || (peers.TryGetValue(c.Id, out Peer p) && p.Session.Version == c.PcxxSessionVersion && p.Session.Completed);
    private string Configuration(DateTime now) { string p = LocalConfigurationPayload(); return p == null ? null : New92("C", p, now); }
    /// <summary>
    /// Returns null, and so defers both C frames and ExportChanges, while no public address is
    /// known. Node neighbours are encoded as "5" for modern and "7" for legacy plus the call, user
    /// slots are added, and the list is deduplicated and sorted ordinally so identical neighbour
    /// sets give identical payloads.
    /// </summary>
    private string LocalConfigurationPayload()
    {
        string address = PublicAddress(om.ThisNode.IpAddress);
        if (address == null) { WarnAddress("PC9X public address unavailable; local PC92 C is deferred."); return null; }
        string[] neighbours = Direct().Where(IsNode).Where(c => !IsOwnCall(c)).Where(ReadyForTopology).Where(c => Pc92Frame.IsCall(c.Call)).Select(c => (Modern(c) ? "5" : "7") + c.Call).Concat(LocalUserSlots()).Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToArray();
        return Pc92Frame.ConfigurationPayload(om.ThisNode.Call, address, neighbours);
    }
    /// <summary>
    /// Returns true when the line was consumed, including lines dropped as stale or malformed, and
    /// false only when ShouldQueue rejects it or no branch matches; PC73 passes ShouldQueue but
    /// reaches the final false.
    /// </summary>
    internal bool Process(NodeUserCmd cmd)
    {
        if (!ShouldQueue(cmd.Rx.Msg)) return false;
        lock (gate)
        {
            // A command queued under an earlier session of the same connection is discarded but
            // still reported as handled.
            if (!cmd.Requester.IsCurrentPcxxSession(cmd.PcxxSessionVersion)) return true;
            DateTime now = DateTime.UtcNow;
            string head = cmd.Rx.Msg.Substring(0, 4);
            if (head == "PC11")
            {
                // Spots from modern requesters and from connections on listener port 23659 are not
                // held; all others are candidates for the two-second dwell.
                bool dwell = !Modern(cmd.Requester) && cmd.Requester.Io != null && cmd.Requester.Io.IoCfg.Port != 23659;
                if (Pc11SpotData.TryPc11(cmd.Rx.Msg, dwell, out Pc11SpotData spot)) cmd.Pc11SpotData = spot;
                // The event key comes from the parsed spot, or from SpotKey when parsing failed. A
                // spot is held only while some live peer is in Pc9x mode, and if HoldPc11 refuses
                // for capacity the spot runs at once.
                string key = !dwell ? null : spot == null ? SpotKey(cmd.Rx.Msg) : spot.EventKey;
                if (key != null && peers.Values.Any(q => q.Session.Mode == Pc9xMode.Pc9x && Live(q)) && HoldPc11(cmd, key, DxSpotPc11.IsAcceptedDuplicate(cmd), now)) return true;
                new DxSpotPc11().Exec(cmd);
                return true;
            }
            // Every other head needs a Peer, so the first such line from a connection is what
            // creates its session.
            Peer peer = GetPeer(cmd.Requester, now);
            if (peer == null) { Capacity++; return true; }
            peer.LastProtocolRx = now;
            // On an ARC6-framed link the notice ends the connection. A negotiating or PC9x session
            // falls back to legacy: it loses its topology link, the export and projection are
            // refreshed, and a fresh legacy login is built by PcxxNodeUser and sent.
            if (IsFallbackNotice(cmd.Rx.Msg))
            {
                if (peer.Connection.ArxPc9xSelected) { peer.Session.Close(); peer.Connection.Disconnect(); return true; }
                if (peer.Session.Mode == Pc9xMode.Pc9x || peer.Session.Mode == Pc9xMode.Negotiating)
                {
                    peer.Session.Fallback("peer-oldstyle-notice");
                    if (peer.GraphToken != 0) { topology.Disconnect(peer.Connection.Call, peer.GraphToken); peer.GraphToken = 0; }
                    ExportChanges(now);
                    Project();
                    var login = new NodeUserCmd(peer.Connection);
                    new PcxxNodeUser().BuildAndSend(login);
                    if (Live(peer)) peer.Connection.Send(login.Tx.Msg);
                }
                return true;
            }
            // Legacy topology lines from modern peers are ignored. Otherwise the line is
            // validated, deduplicated without its hop suffix, relayed with one hop less to other
            // legacy links, and stripped of entries about nodes PC92 already knows before the
            // normal handler runs.
            if (head == "PC16" || head == "PC17" || head == "PC19" || head == "PC21")
            {
                if (Modern(peer.Connection)) return true;
                string wire = cmd.Rx.Msg;
                if (!ValidLegacy(wire)) { Malformed++; return true; }
                if (!Remember(LegacyKey(wire), now)) return true;
                string transit = DecrementHop(wire);
                if (transit != null) ForwardLegacyTransit(cmd.Requester, transit);
                string filtered = FilterLegacy(wire);
                if (filtered == null) return true;
                cmd.Rx.Msg = filtered;
                // While this flag is set, Outbound returns null for anything the handler sends, so
                // the filtered line isn't broadcast again; the finally block clears the flag even
                // if the handler throws.
                cmd.Pc9xLocalOnly = true;
                try
                {
                    switch (head)
                    {
                        case "PC16": new AddUserPc16().Exec(cmd); break;
                        case "PC17": new DeleteUserPc17().Exec(cmd); break;
                        case "PC19": new AddNodePc19().Exec(cmd); break;
                        case "PC21": new DeleteNodePc21().Exec(cmd); break;
                    }
                }
                finally { cmd.Pc9xLocalOnly = false; }
                return true;
            }
            if (head == "PC18")
            {
                string[] fields = cmd.Rx.Msg.Split('^');
                // Field 2 must be a plain unsigned integer; a line like "PC18^x^12^" passes, while
                // "PC18^x^1.2^" counts as Malformed.
                if (fields.Length < 3 || fields[0] != "PC18" || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out _)) { Malformed++; return true; }
                if (!peer.Session.OnPc18(cmd.Rx.Msg)) return true;
                if (peer.Connection.ArxPc9xSelected && peer.Session.Mode != Pc9xMode.Negotiating) { peer.Session.Close(); peer.Connection.Disconnect(); return true; }
                // A negotiating session answers PC18 with its A and K frames followed by "PC20^";
                // an ARC6-framed link that didn't reach negotiation was disconnected just above.
                if (peer.Session.Mode == Pc9xMode.Negotiating) { SendInitialConfiguration(peer, now); Send(peer, "PC20^"); }
                else new InitPc18().Exec(cmd);
                return true;
            }
            if (head == "PC20" || head == "PC22")
            {
                // Only the exact lines "PC20^", "PC20^~", "PC22^" and "PC22^~" are accepted.
                if (cmd.Rx.Msg != head + "^" && cmd.Rx.Msg != head + "^~") { Malformed++; return true; }
                if (head == "PC20") peer.Requests20++; else peer.Completions22++;
                // A repeated PC22 after completion is ignored, but a repeated PC20 still gets a
                // reply.
                if (head == "PC22" && peer.Session.Completed) return true;
                bool completing = !peer.Session.Completed;
                if (completing) peer.Session.Complete(now);
                if (peer.Connection.ArxPc9xSelected && peer.Session.Mode != Pc9xMode.Pc9x) { peer.Session.Close(); peer.Connection.Disconnect(); return true; }
                // In PC9x mode a PC20 is answered with the initial A and K frames and a PC22. On
                // first completion the local configuration is exported; if it had already been
                // exported, ExportChanges finds no difference and sends nothing, so the full C
                // goes to this peer directly.
                if (peer.Session.Mode == Pc9xMode.Pc9x)
                {
                    if (head == "PC20")
                    {
                        SendInitialConfiguration(peer, now);
                        if (Live(peer)) { Send(peer, "PC22^"); peer.Replies22++; }
                    }
                    if (completing)
                    {
                        bool alreadyExported = exported.ContainsKey(om.ThisNode.Call);
                        ExportChanges(now);
                        if (alreadyExported) Send(peer, Configuration(now));
                        peer.Session.NextConfig = now.AddHours(1);
                    }
                }
                else if (head == "PC20") new InitTurnaroundPc20().Exec(cmd);
                return true;
            }
            if (head == "PC92") { Receive92(cmd, peer, now); return true; }
            // PC61 is taken only from modern peers. Its legacy PC11 form goes through DxSpotPc11,
            // and Outbound later sends modern targets the decremented PC61 when a spotter IP is
            // present, or else the decremented legacy line. A spot that isn't dropped as ToNil
            // releases the held PC11 with the same event key.
            if (head == "PC61")
            {
                string wire = cmd.Rx.Msg;
                if (!Modern(peer.Connection) || !Pc11SpotData.TryPc61(wire, out Pc11SpotData spot)) { Malformed++; return true; }
                cmd.Pc11SpotData = spot;
                string legacy = spot.LegacyWire;
                string eventKey = spot.EventKey;
                cmd.Pc9xSpotterIp = spot.SpotterIp;
                cmd.Pc9xLegacyWire = DecrementHop(legacy) ?? string.Empty;
                cmd.Pc9xWire = cmd.Pc9xSpotterIp != null ? DecrementHop(wire) ?? string.Empty : cmd.Pc9xLegacyWire;
                cmd.Rx.Msg = legacy;
                new DxSpotPc11().Exec(cmd);
                if (eventKey != null && cmd.Tx.DistroType != DistroType.ToNil) PromoteWaitingPc11(eventKey);
                return true;
            }
            if (head == "PC93") { Receive93(cmd, peer, now); return true; }
            if (head == "PC12") { Receive12(cmd, now); return true; }
            if (head == "PC10") { Receive10(cmd, now); return true; }
            return false;
        }
    }
    /// <summary>
    /// Policy checks run before topology work. A duplicate still proves the peer speaks PC92, and
    /// only accepted frames are counted and relayed.
    /// </summary>
    private void Receive92(NodeUserCmd cmd, Peer p, DateTime now)
    {
        if (!Pc92Frame.TryParse(cmd.Rx.Msg, out Pc92Frame frame, out _)) { Reject(p, "Malformed"); return; }
        // A pending session accepts only frames that the peer itself originated.
        if (!p.Session.Allowed || p.Session.Mode == Pc9xMode.Legacy || p.Session.Mode == Pc9xMode.Closed || (p.Session.Mode == Pc9xMode.Pending && frame.Origin != p.Connection.Call)) { Reject(p, "SessionPolicy"); return; }
        p.Session.ObservePeerSoftware(frame, p.Connection.Call);
        if (frame.Operation == 'C') p.Configurations++;
        if (frame.Operation == 'K') p.Keepalives++;
        p.Session.Clock.Observe(frame, p.Connection.Call, p.Session.IsCcCluster, cmd.ReceivedUtc);
        string parent = frame.ParentIdentity;
        // The parent identity's first character is read as a digit and tested for bit 4: for "5N",
        // 5 & 4 = 4, so a C or K frame from peer N naming N as parent marks the session early.
        // Both the "5" and "7" node prefixes have this bit, while the user prefix "1" does not.
        if (frame.Origin == p.Connection.Call && (frame.Operation == 'C' || frame.Operation == 'K') && parent != null && (parent[0] - 48 & 4) != 0 && parent.Substring(1).Split(':')[0] == p.Connection.Call)
            p.Session.OnPc92(frame.Origin, p.Connection.Call);
        // The topology link is taken lazily on the first frame that passes policy and released in
        // Remove or on fallback.
        if (p.GraphToken == 0) p.GraphToken = topology.Connect(p.Connection.Call);
        int adjustment = p.Session.Clock.AdjustmentFor(frame.Origin, p.Connection.Call);
        long viewVersion = topology.ViewVersion;
        Pc92Disposition result = topology.Apply(frame, p.Connection.Call, p.GraphToken, now, adjustment);
        if (!Record(p, result))
        {
            if (result == Pc92Disposition.Duplicate)
            {
                p.Session.OnPc92(frame.Origin, p.Connection.Call);
                p.Session.ObservePc92AfterCompletion();
                if (topology.ViewVersion != viewVersion) Project();
            }
            return;
        }
        if (adjustment != 0) p.Adjusted++;
        // When the session doesn't accept the frame, it has already been applied to the graph but
        // is not counted or relayed.
        if (!p.Session.OnPc92(frame.Origin, p.Connection.Call)) return;
        p.Session.ObservePc92AfterCompletion();
        Accepted++;
        if (frame.Operation == 'C' || frame.Operation == 'K' || frame.Operation == 'A' || frame.Operation == 'D')
        {
            if (string.Equals(frame.Origin, p.Connection.Call, StringComparison.OrdinalIgnoreCase)) p.DirectTopologyUpdates++;
            else p.RelayedTopologyUpdates++;
        }
        // F is a route query: payload 0 is the requester and payload 1 the target. A local, user
        // or direct target gets an R reply with "1" and a reachable one gets "2"; either reply
        // returns, so only unanswered queries are relayed.
        if (frame.Operation == 'F')
        {
            string target = frame.Payload[1];
            if (target == om.ThisNode.Call || LocalUsers().Contains(target) || Direct().Any(c => c.Call == target)) { Send(p, New92("R", frame.Payload[0] + "^" + target + "^1^0", now)); return; }
            if (topology.IsReachable(target)) { Send(p, New92("R", frame.Payload[0] + "^" + target + "^2^0", now)); return; }
        }
        // An R reply is shown to each direct user whose call is payload 0, reporting "1" as direct
        // and anything else as indirect.
        if (frame.Operation == 'R')
            foreach (var user in Direct().Where(c => !IsNode(c) && c.Call == frame.Payload[0]))
                user.Send("Route to " + frame.Payload[1] + " reported by " + frame.Origin + ": " + (frame.Payload[2] == "1" ? "direct" : "indirect") + ", " + frame.Payload[3] + " ms");
        // Frames that needed a clock adjustment are applied but not relayed. R frames go only to
        // peers that lie on a route toward the requester in payload 0.
        string forward = adjustment == 0 ? DecrementHop(cmd.Rx.Msg) : null;
        if (forward != null)
            foreach (Peer other in peers.Values.Where(q => q != p && q.Session.Mode == Pc9xMode.Pc9x))
                if (frame.Operation != 'R' || topology.RoutesTo(frame.Payload[0]).Contains(other.Connection.Call)) Send(other, forward);
        if (topology.ViewVersion != viewVersion) Project();
    }
    /// <summary>
    /// Returns false for a key seen in the last 15 minutes and also when the table is full,
    /// counting Duplicate or Capacity respectively.
    /// </summary>
    private bool Remember(string key, DateTime now)
    {
        foreach (string expired in seen.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToArray()) seen.Remove(expired);
        if (seen.ContainsKey(key)) { Duplicate++; return false; }
        if (seen.Count >= 8192) { Capacity++; return false; }
        seen[key] = now.AddMinutes(15);
        return true;
    }
    /// <summary>
    /// The rejected figure adds Malformed and Stale, and each peer contributes six lines sorted by
    /// call.
    /// </summary>
    internal string[] Status()
    {
        lock (gate)
            return new[] { "PC9x configuration=" + (om.ArcServerCfg.PcxxCfg.EnablePc9x ? "enabled" : "disabled") + " node/user-protocol=" + (om.ArcServerCfg.PcxxCfg.EnableNodeUserProtocol ? "enabled" : "disabled"), "PC9x origins=" + topology.OriginCount + " accepted=" + Accepted + " duplicate=" + Duplicate + " rejected=" + (Malformed + Stale) + " capacity=" + Capacity }
                .Concat(om.Caches.PcxxCmdQueue == null ? Array.Empty<string>() : new[] { om.Caches.PcxxCmdQueue.Status() })
                .Concat(new[] { "PC11 dwell pending=" + waitingPc11.Count + " promoted=" + pc11Promoted + " expired=" + pc11Expired + " repeated=" + pc11Repeated })
                .Concat(peers.Values.OrderBy(p => p.Connection.Call).SelectMany(p => new[] { p.Connection.Call + " " + p.Session.Mode + (Live(p) ? " connected" : " disconnected") + (p.Connection.ArxPc9xSelected ? " (ARC6 framed transport)" : "") + (p.Session.FallbackReason == null ? "" : " fallback=" + p.Session.FallbackReason), "  PC9x accepted=" + p.Accepted + " duplicate=" + p.Duplicate + " rejected=" + p.Rejections.Values.Sum() + " adjusted-local=" + p.Adjusted + " PC92-C=" + p.Configurations + " PC92-K=" + p.Keepalives, "  PC92 topology accepted direct=" + p.DirectTopologyUpdates + " relayed=" + p.RelayedTopologyUpdates, "  Initialization PC20-rx=" + p.Requests20 + " PC22-rx=" + p.Completions22 + " PC22-tx=" + p.Replies22 + " peer-PC92-after-handshake=" + p.Session.PostCompletionPc92, "  Last processed protocol UTC=" + (p.LastProtocolRx == default(DateTime) ? "none" : p.LastProtocolRx.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + " peer-minus-UTC=" + (p.Session.Clock.ObservedOffset.HasValue ? p.Session.Clock.ObservedOffset.Value.ToString("+0.000;-0.000;0", CultureInfo.InvariantCulture) + "s" : "unknown") + " clock-adjustment=" + p.Session.Clock.AdjustmentSeconds.ToString(CultureInfo.InvariantCulture) + "s (direct peer only)", "  Rejections: " + (p.Rejections.Count == 0 ? "none" : string.Join(", ", p.Rejections.OrderBy(r => r.Key).Select(r => r.Key + "=" + r.Value))) })).ToArray();
    }
    internal bool IsNegotiatedPeer(Guid id)
    {
        lock (gate) return peers.TryGetValue(id, out Peer peer) && peer.Session.Version == peer.Connection.PcxxSessionVersion && peer.Session.Mode == Pc9xMode.Pc9x;
    }
    /// <summary>
    /// Maps each reachable node, other than this node and its direct peers, to the direct peers it
    /// can be reached through. Entries come from the topology routes and from walking the
    /// ArcConnect tree under each direct node; projected items are skipped so PC92 nodes aren't
    /// counted twice. More than 8192 nodes or 65536 paths sets truncated.
    /// </summary>
    internal Dictionary<string, string[]> NodeReachability(out string[] directPeers, out bool truncated)
    {
        lock (gate)
        {
            var peerConnections = Direct().Where(IsNode).Where(c => !IsOwnCall(c)).ToArray();
            directPeers = peerConnections.Select(c => c.Call).Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.Ordinal).ToArray();
            var peerNames = new HashSet<string>(directPeers, StringComparer.Ordinal);
            var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            bool limited = false; int pathCount = 0;
            void add(string call, string peer)
            {
                if (call == om.ThisNode.Call || peerNames.Contains(call)) return;
                if (!result.TryGetValue(call, out var values))
                {
                    // A new call is refused once either limit is reached, but an existing call can
                    // still gain peers until the path limit.
                    if (result.Count >= 8192 || pathCount >= 65536) { limited = true; return; }
                    result[call] = values = new(StringComparer.Ordinal);
                }
                if (values.Contains(peer)) return;
                if (pathCount >= 65536) { limited = true; return; }
                values.Add(peer); pathCount++;
            }
            var routes = topology.RouteSnapshot();
            // Use the same bounded graph as DX origin checks.  The peer-local
            // walks below add legacy/local nodes without exposing them as
            // PC92 topology entries.
            foreach (string node in topology.Nodes(false, routes).OrderBy(c => c, StringComparer.Ordinal))
                foreach (string peer in routes[node].Where(peerNames.Contains)) add(node, peer);
            // One budget of 65536 dequeues is shared by all peer walks, so one large subtree can
            // leave later peers unwalked; that also sets truncated.
            int remaining = 65536; truncated = false;
            foreach (var direct in peerConnections)
            {
                var pending = new Queue<ArcConnect>(direct.ArcConnects.Values.Where(IsNode));
                var visited = new HashSet<Guid> { direct.Id };
                while (pending.Count != 0)
                {
                    if (remaining-- == 0) { truncated = true; break; }
                    var candidate = pending.Dequeue();
                    if (!visited.Add(candidate.Id) || !candidate.SignedIn || !candidate.IsVisible || projected.ContainsKey(candidate.Id)) continue;
                    add(candidate.Call, direct.Call);
                    foreach (var child in candidate.ArcConnects.Values.Where(IsNode)) pending.Enqueue(child);
                }
                if (truncated) break;
            }
            truncated |= limited;
            return result.ToDictionary(r => r.Key, r => r.Value.OrderBy(c => c, StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
        }
    }
    internal NetworkTopologySnapshot NetworkSnapshot()
    {
        lock (gate)
        {
            // At most 299 direct node peers are listed; the local node is then placed first, and
            // Truncated is set when more peers exist.
            var direct = Direct().Where(IsNode).Where(c => !IsOwnCall(c)).Take(299).Select(c => new NetworkTopologyNode { Callsign = c.Call, Direct = true, Status = IsNegotiatedPeer(c.Id) ? "PC9X direct peer; awaiting configuration" : "Legacy / negotiating direct peer; topology incomplete", Identity = PeerSoftware(c.Id), Software = TopologySoftware(c.Io.GetType().Name, c.PeerArcVersion, c.UseArcTags, c.LegacyArc4Protocol, PeerSoftware(c.Id)), DirectInitiator = c.Io.IoCfg is ArcInterfaces.Io.ClientIoCfg ? om.ThisNode.Call : c.Io.IoCfg is ArcShared.ServerIoCfg ? c.Call : null }).ToList();
            int localPeerCount = Direct().Count(c => IsNode(c) && !IsOwnCall(c));
            var localUsers = LocalUsers();
            var now = DateTime.UtcNow;
            direct.Insert(0, new NetworkTopologyNode { Callsign = om.ThisNode.Call, Local = true, Status = "Local node", LocalUptime = om.Timers == null ? (TimeSpan?)null : om.Timers.GetUptime, DirectPeerCount = localPeerCount, Software = "AR-Cluster " + typeof(Pc9xService).Assembly.GetName().Version?.ToString(), UserCount = localUsers.Length, UserCountSource = "Local connected users", UserCountUtc = now });
            var snapshot = topology.NetworkSnapshot(now, direct.ToArray());
            if (localPeerCount > 299) snapshot.Truncated = true;
            // Only sockets already owned by transport are displayed.
            var ircSources = om.ThisNode.ArcConnects.Values.Where(c => c.Io != null && c.Io.IsConnected).Select(c => c.Io.IoCfg as ArcInterfaces.Io.ClientIoCfg).Where(c => c != null && c.Type == ArcInterfaces.Io.ClientIoType.Mirc).OrderBy(c => c.Id).Take(17).Select(IrcMapSource).ToArray();
            return NetworkTopologySnapshot.IncludeSpotSources(snapshot, ircSources);
        }
    }

    internal static NetworkTopologyNode IrcMapSource(ArcInterfaces.Io.ClientIoCfg cfg)
    {
        string channel = (cfg.ConnectTo ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (channel.Length > 100) channel = channel.Substring(0, 100);
        return new NetworkTopologyNode
        {
            Callsign = "@irc:" + cfg.Id.ToString("N"),
            DisplayName = "IRC " + (channel.Length == 0 ? "channel" : channel),
            SpotSource = true,
            Direct = true,
            Software = "IRC / CQDX",
            Endpoint = cfg.IpAddress + ":" + cfg.Port.ToString(),
            Status = "Connected outgoing IRC transport; channel/bot activity is not confirmed by transport status. Accepted CQDX/DXS spots go only to local users, never cluster peers."
        };
    }

    /// <summary>
    /// Checks run in order of precedence: ARC4 flag or transport, known version, negotiated ARC
    /// tags, legacy ARX transport names, and then the PCxx software name or "Unknown PCxx peer".
    /// </summary>
    internal static string TopologySoftware(string transport, string version, bool arcTags, bool arc4, string pcxxSoftware)
    {
        if (arc4 || transport.StartsWith("Arc4", StringComparison.Ordinal)) return "ARC4-compatible peer";
        if (!string.IsNullOrEmpty(version)) return "AR-Cluster " + version;
        if (arcTags) return "ARC6.6-compatible peer (negotiated ARC node tags; version unknown)";
        if (transport == "ArxClient" || transport == "ArxServerClient") return "Legacy ARC6-compatible ARx (version unknown)";
        return pcxxSoftware ?? "Unknown PCxx peer";
    }
    /// <summary>
    /// Combines the nodes the topology reports for the call with legacy nodes that have a non-node
    /// child of that canonical call; this node's own canonical call is always removed.
    /// </summary>
    internal string[] LoginUserNodes(string call)
    {
        lock (gate)
        {
            var nodes = new HashSet<string>(topology.LoginUserNodes(call, DateTime.UtcNow), StringComparer.Ordinal);
            foreach (var node in LegacyLoginNodes().Where(n => !Modern(n)))
            {
                if (node.ArcConnects.Values.Any(c => !IsNode(c) && AdmissionCallMatches(c.Call, call)))
                    nodes.Add(LoginIdentityAdmission.Canonical(node.Call));
            }
            nodes.Remove(LoginIdentityAdmission.Canonical(om.ThisNode.Call));
            return nodes.OrderBy(c => c, StringComparer.Ordinal).ToArray();
        }
    }
    internal bool LoginNodeKnown(string call) { lock (gate) return topology.LoginNodeKnown(call, DateTime.UtcNow) || LegacyLoginNodes().Any(n => AdmissionCallMatches(n.Call, call)); }
    private static bool AdmissionCallMatches(string reported, string call)
    {
        // Canonical throws ArgumentException for a reported call it can't normalize, and that case
        // counts as no match.
        try { return LoginIdentityAdmission.Canonical(reported) == call; }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Breadth-first walk from the direct node connections that stops after 65536 distinct nodes.
    /// Modern nodes are yielded but not descended into, since their users come from the topology.
    /// The iterator is lazy, so it runs under whichever lock its caller holds while enumerating.
    /// </summary>
    private IEnumerable<ArcConnect> LegacyLoginNodes()
    {
        var queue = new Queue<ArcConnect>(Direct().Where(IsNode));
        var visited = new HashSet<Guid>();
        while (queue.Count > 0 && visited.Count < 65536)
        {
            var node = queue.Dequeue(); if (!visited.Add(node.Id)) continue;
            yield return node;
            if (!Modern(node)) foreach (var child in node.ArcConnects.Values.Where(IsNode)) queue.Enqueue(child);
        }
    }
    internal PeerUserView PeerUsers(Guid id, bool includeUsers)
    {
        // Returns null unless the connection's current session is in Pc9x mode and still
        // connected.
        lock (gate)
            return peers.TryGetValue(id, out Peer peer) && peer.Session.Version == peer.Connection.PcxxSessionVersion && peer.Session.Mode == Pc9xMode.Pc9x && peer.Connection.Io.IsConnected ? topology.PeerUsers(peer.Connection.Call, DateTime.UtcNow, includeUsers) : null;
    }
    internal string PeerSoftware(Guid id)
    {
        lock (gate)
            return peers.TryGetValue(id, out Peer peer) && peer.Session.Version == peer.Connection.PcxxSessionVersion ? peer.Session.SoftwareName : null;
    }
    internal bool PeerHealthReady(Guid id)
    {
        // Health needs the current session to be completed, proven by either side starting or the
        // peer proving itself, and settled in Legacy or Pc9x mode.
        lock (gate)
            return peers.TryGetValue(id, out Peer peer) && peer.Session.Version == peer.Connection.PcxxSessionVersion && peer.Session.Completed
                && (peer.Session.Started || peer.Session.PeerProved)
                && (peer.Session.Mode == Pc9xMode.Legacy || peer.Session.Mode == Pc9xMode.Pc9x);
    }
    internal string PeerHandshakeStatus(Guid id)
    {
        lock (gate)
        {
            if (!peers.TryGetValue(id, out Peer peer) || peer.Session.Version != peer.Connection.PcxxSessionVersion) return null;
            if (peer.Session.Mode == Pc9xMode.Closed) return "Disconnected";
            if (peer.Session.Mode == Pc9xMode.Pc9x && peer.Session.Completed) return "Connected — handshake complete";
            if (peer.Session.Mode == Pc9xMode.Legacy) return "Connected — legacy PCxx";
            return "PC9X — negotiating";
        }
    }
    /// <summary>
    /// Each reason gets its own per-peer counter; globally, "Malformed" goes to Malformed and every
    /// other reason to Stale.
    /// </summary>
    private void Reject(Peer p, string reason)
    {
        p.Rejections.TryGetValue(reason, out long v); p.Rejections[reason] = v + 1;
        if (reason == "Malformed") Malformed++; else Stale++;
    }
    private bool Record(Peer p, Pc92Disposition result)
    {
        // Only Accepted returns true; Duplicate is counted on the peer and globally, and any other
        // disposition becomes a rejection named after the enum value.
        if (result == Pc92Disposition.Accepted) { p.Accepted++; return true; }
        if (result == Pc92Disposition.Duplicate) { p.Duplicate++; Duplicate++; }
        else Reject(p, result.ToString());
        return false;
    }
    internal long Accepted, Duplicate, Malformed, Stale, Forwarded, Capacity;
    long pc11Promoted, pc11Expired, pc11Repeated;
    readonly Pc92Topology topology;
    /// <summary>
    /// Returns the normalized text after the first colon of the user's identity, or null when it
    /// has no colon.
    /// </summary>
    internal string ReportedSpotterIp(string node, string call)
    {
        lock (gate)
        {
            string identity = topology.UserIdentity(node, node, call);
            int colon = (identity ?? "").IndexOf(':');
            return colon < 0 ? null : Pc9xMessage.NormalizeIp(identity.Substring(colon + 1));
        }
    }
    internal SenderMembership SenderStatus(string node, string call)
    { lock (gate) return topology.SenderStatus(node, call, DateTime.UtcNow); }
    internal string SenderEvidence(string node, string call)
    { lock (gate) return topology.SenderEvidence(node, call, DateTime.UtcNow); }

    /// <summary>
    /// "%5E" is written as "~", so a message text carrying either form yields the same duplicate
    /// key.
    /// </summary>
    private static string MessageKey(Pc9xMessage message) => "M^" + message.From + "^" + message.To + "^" + message.Text.Replace("%5E", "~") + "^" + message.OriginalNode;
    /// <summary>
    /// The message id is wrapped in a synthetic PC92 F frame from the same origin, so the
    /// topology's duplicate and staleness checks apply to PC93 as well. The peer must already hold
    /// a topology link, and forwarding is kept only for messages with more than one hop and a Via
    /// other than LOCAL.
    /// </summary>
    private void Receive93(NodeUserCmd cmd, Peer p, DateTime now)
    {
        if (!Modern(p.Connection) || !Pc9xMessage.TryParse(cmd.Rx.Msg, out Pc9xMessage msg)) { Reject(p, "Malformed"); return; }
        if (msg.Origin == om.ThisNode.Call || msg.To == "LOCAL") { Reject(p, "LocalScope"); return; }
        Pc92Frame.TryParse("PC92^" + msg.Origin + "^" + msg.Id + "^F^" + msg.From + "^" + msg.Origin + "^H99^", out Pc92Frame wrapper, out _);
        if (p.GraphToken == 0) { Reject(p, "Session"); return; }
        if (!Record(p, topology.Apply(wrapper, p.Connection.Call, p.GraphToken, now, 0))) return;
        if (!MessageAllowed(msg) || !Remember(MessageKey(msg), now)) return;
        cmd.Pc9xWire = msg.Hops > 1 && msg.Via != "LOCAL" ? DecrementHop(cmd.Rx.Msg) ?? string.Empty : string.Empty;
        DeliverMessage(cmd, msg);
    }
    private void Receive10(NodeUserCmd cmd, DateTime now)
    {
        // After the trailing "~" and "^" are trimmed, exactly seven fields are required;
        // "PC10^A^B^hi^ ^ ^N^~" gives from A, to B, text "hi" and node N, and the blank field 5
        // becomes Via "*".
        string[] parts = cmd.Rx.Msg.TrimEnd('~', '^').Split('^');
        if (parts.Length != 7 || !Pc92Frame.IsCall(parts[1]) || !Pc92Frame.IsCall(parts[2]) || !Pc92Frame.IsCall(parts[6]) || parts[3].Length > 512) { Malformed++; return; }
        // An exhausted id generator drops the message silently, without counting Capacity.
        if (!ids.TryNext(now, out string id)) return;
        var msg = new Pc9xMessage { Origin = om.ThisNode.Call, Id = id, To = parts[2], From = parts[1], Via = string.IsNullOrWhiteSpace(parts[5]) ? "*" : parts[5], Text = parts[3], OriginalNode = parts[6], Ip = "", Hops = 99 };
        if (MessageAllowed(msg) && Remember(MessageKey(msg), now)) DeliverMessage(cmd, msg);
    }
    private void Receive12(NodeUserCmd cmd, DateTime now)
    {
        string[] parts = cmd.Rx.Msg.TrimEnd('~', '^').Split('^');
        // Needs eight fields after trimming, with field 6 either "0" or "1".
        if (parts.Length != 8 || !Pc92Frame.IsCall(parts[1]) || !Pc92Frame.IsCall(parts[5]) || (parts[6] != "0" && parts[6] != "1")) { Malformed++; return; }
        if (!ids.TryNext(now, out string id)) return;
        // Field 6 equal to "1" addresses WX, field 4 equal to "*" addresses SYSOP, and any other
        // line addresses field 2. The line is rebuilt as a PC93 so one parser validates every
        // message source.
        string to = parts[6] == "1" ? "WX" : parts[4] == "*" ? "SYSOP" : parts[2];
        if (!Pc9xMessage.TryParse("PC93^" + om.ThisNode.Call + "^" + id + "^" + to + "^" + parts[1] + "^*^" + parts[3] + "^" + parts[5] + "^" + parts[7] + "^", out Pc9xMessage msg)) { Malformed++; return; }
        if (MessageAllowed(msg) && Remember(MessageKey(msg), now)) DeliverMessage(cmd, msg);
    }
    private bool MessageAllowed(Pc9xMessage message) => !om.Caches.CallBlock.IsBlocked(message.From) && om.Caches.BadWord.IsOk(message.Text);
    /// <summary>
    /// A callsign destination is delivered to local users whose talk output isn't off, then relayed
    /// to PCxx node connections other than the sender. A connection is chosen when it is on the
    /// route to Via, or to the destination when Via is "*", or when it is a legacy node whose
    /// subtree holds the destination. Other destinations go through AnnWxPc12 with the wires
    /// Outbound will use.
    /// </summary>
    private void DeliverMessage(NodeUserCmd cmd, Pc9xMessage message)
    {
        if (!MessageAllowed(message)) return;
        if (Pc92Frame.IsCall(message.To))
        {
            foreach (var target in Direct().Where(c => !IsNode(c) && c.Call == message.To && c.Cfg != null && c.Cfg.Talk.Output != ArcShared.ArcCfg.OutputType.Off))
                target.Send(message.From + " de " + message.OriginalNode + ": " + message.Text.Replace("%5E", "^").Replace('~', '^'));
            if (message.Hops <= 1 || message.Via == "LOCAL") return;
            string[] exactRoute = topology.RoutesTo(message.Via != "*" ? message.Via : message.To);
            foreach (var peer in Direct().Where(c => c.ConnectState == ArcInterfaces.ConnectStateType.PcxxNode && c.Id != cmd.Requester.Id))
                if (exactRoute.Contains(peer.Call) || (!Modern(peer) && HasCall(peer, message.To))) peer.Send(!Modern(peer) ? message.Legacy() : cmd.Pc9xWire ?? message.Encode(message.Hops - 1));
        }
        else { cmd.Pc9xWire = message.Hops > 1 && message.Via != "LOCAL" ? cmd.Pc9xWire ?? message.Encode(message.Hops - 1) : ""; cmd.Pc9xLocalOnly = message.Hops <= 1 || message.Via == "LOCAL"; cmd.Pc9xTarget = message.To; cmd.Pc9xLegacyWire = message.Legacy(); cmd.Rx.Msg = cmd.Pc9xLegacyWire; new AnnWxPc12().Exec(cmd); }
    }
    /// <summary>
    /// Text must be 1 to 200 printable ASCII characters. Chat targets must be a letter followed by
    /// up to 19 letters, digits or hyphens, or "#" followed by 1 to 39 digits, and must not be a
    /// callsign or LOCAL, SYSOP or WX. Talk targets must be callsigns with a known route, and "^"
    /// is escaped as "%5E" before sending.
    /// </summary>
    internal void SendUserMessage(NodeUserCmd cmd, string destination, string text, bool chat)
    {
        lock (gate)
        {
            if (!cmd.Requester.SignedIn || !Pc92Frame.IsCall(cmd.Requester.Call)) return;
            destination = destination.ToUpperInvariant();
            if (text.Length == 0 || text.Length > 200 || text.Any(c => c < 32 || c > 126) || (chat ? !Regex.IsMatch(destination, @"\A(?:[A-Z][A-Z0-9-]{0,19}|#[0-9]{1,39})\z") || Pc92Frame.IsCall(destination) || destination == "LOCAL" || destination == "SYSOP" || destination == "WX" : !Pc92Frame.IsCall(destination))) { cmd.Requester.Send("Invalid destination or message (maximum 200 characters)."); return; }
            if (om.Caches.CallBlock.IsBlocked(cmd.Requester.Call) || !om.Caches.BadWord.IsOk(text)) { cmd.Requester.Send("Message rejected by local policy."); return; }
            // Accept a direct local talk target as well as a known remote
            // route.
            if (!chat && !LocalUsers().Contains(destination) && !topology.IsReachable(destination) && !Direct().Where(IsNode).Any(p => HasCall(p, destination))) { cmd.Requester.Send("No known route to " + destination + "."); return; }
            if (!ids.TryNext(DateTime.UtcNow, out string id)) { cmd.Requester.Send("Message queue busy; retry shortly."); return; }
            var prefix = "";
            if (chat) { prefix = "#" + chatSerial.ToString(CultureInfo.InvariantCulture) + " "; chatSerial = chatSerial == 999 ? 1 : chatSerial + 1; }
            string ip = LocalMessageIp(cmd, cmd.Requester.Call, om.ThisNode.Call);
            var message = new Pc9xMessage { Origin = om.ThisNode.Call, Id = id, From = cmd.Requester.Call, To = destination, Via = "*", Text = prefix + text.Replace("^", "%5E"), OriginalNode = om.ThisNode.Call, Ip = ip, Hops = 99 };
            // A message identical to one sent in the last 15 minutes is dropped without telling
            // the user.
            if (!Remember(MessageKey(message), DateTime.UtcNow)) return;
            DeliverMessage(cmd, message);
            cmd.Requester.Send("Message sent to " + destination + ".");
        }
    }
    /// <summary>
    /// Returns the line to send to one target, or null to send nothing. Suppression comes first,
    /// then precomputed wires, relayed PC11, and hop and format rewrites that depend on whether the
    /// target is modern.
    /// </summary>
    internal string Outbound(ArcConnect target, NodeUserCmd cmd)
    {
        lock (gate)
        {
        // Local-only commands, local DX and skimmer spots are never sent to other nodes.
        if (cmd.Pc9xLocalOnly || cmd.Tx.MsgType == MsgType.DxLocal || cmd.Tx.DxCmdMsgExt.Skimmer) return null;
        // An ARC6-framed link gets nothing until its handshake has completed.
        if (target.ArxPc9xSelected && !ReadyForTopology(target)) return null;
        // Precomputed wires from PC61, PC93 or PC12 handling take priority: modern targets get the
        // PC9x wire, others the legacy wire or else the normal PCxx text.
        if (cmd.Pc9xWire != null) return Modern(target) ? cmd.Pc9xWire : cmd.Pc9xLegacyWire ?? cmd.Tx.Pcxx;
        // A PC11 received from another node is relayed with its hop count reduced by DecrementHop,
        // and is dropped once the hop reaches 1.
        if (cmd.Requester != om.ThisNode && IsNode(cmd.Requester) && cmd.Rx.Msg != null && cmd.Rx.Msg.StartsWith("PC11^", StringComparison.Ordinal)) return DecrementHop(cmd.Rx.Msg);
        string wire = cmd.Tx.Pcxx;
        if (string.IsNullOrWhiteSpace(wire)) return null;
        string[] p = wire.Split('^');
        if ((p[0] == "PC16" || p[0] == "PC17" || p[0] == "PC19" || p[0] == "PC21") && !ReadyForTopology(target)) return null;
        // A PC11 or PC61 whose field 6 ends in "-#" is never sent on.
        if (p.Length > 6 && (p[0] == "PC11" || p[0] == "PC61") && p[6].EndsWith("-#", StringComparison.OrdinalIgnoreCase)) return null;
        // Legacy targets get the PC11 as it is. Modern targets get a spotter IP added, taken from
        // a received PC61 or from a local telnet, ARX or AGW/BPQ user whose call and node match
        // fields 6 and 7; if WithSpotterIp returns null the plain line is used.
        if (p[0] == "PC11")
        {
            if (!Modern(target)) return wire;
            string spotterIp = cmd.Pc9xSpotterIp;
            if (spotterIp == null && cmd.Requester != null
                && (cmd.Requester.ConnectState == ArcInterfaces.ConnectStateType.TelnetUser || cmd.Requester.ConnectState == ArcInterfaces.ConnectStateType.ArxClient || cmd.Requester.ConnectState == ArcInterfaces.ConnectStateType.AgwBpqUser)
                && cmd.Requester.Io != null && p.Length > 7 && cmd.Requester.Call == p[6] && p[7] == om.ThisNode.Call)
                spotterIp = cmd.Requester.Io.EndPoint;
            return Pc9xMessage.WithSpotterIp(wire, spotterIp) ?? wire;
        }
        // A relayed PC73 to a modern peer must carry a hop of at least 2, and "...^H5^" becomes
        // "...^H4^"; here the new count is written without zero padding and ends in a single "^".
        if (p[0] == "PC73" && Modern(target) && cmd.Requester != om.ThisNode && IsNode(cmd.Requester))
        {
            Match hop = Regex.Match(wire, @"\^H([0-9]{1,2})\^?~?$");
            if (!hop.Success) return null;
            int value = int.Parse(hop.Groups[1].Value, CultureInfo.InvariantCulture);
            if (value <= 1) return null;
            wire = wire.Substring(0, hop.Index) + "^H" + (value - 1).ToString(CultureInfo.InvariantCulture) + "^";
        }
        // Relayed lines to legacy targets lose one hop when they carry a hop field and are dropped
        // at 1; a line without a hop field is sent unchanged.
        if (!Modern(target))
        {
            if (cmd.Requester != om.ThisNode && IsNode(cmd.Requester))
            {
                Match hop = Regex.Match(wire, @"\^H([0-9]{1,2})\^?~?$");
                if (hop.Success)
                {
                    int value = int.Parse(hop.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (value <= 1) return null;
                    wire = wire.Substring(0, hop.Index) + "^H" + (value - 1).ToString(CultureInfo.InvariantCulture) + "^";
                }
            }
            return wire;
        }
        // At this point the target is modern, so legacy topology lines are withheld from it.
        if (p[0] == "PC16" || p[0] == "PC17" || p[0] == "PC19" || p[0] == "PC21") return null;
        // A PC12 becomes a PC93 with a fresh id. Storing it in cmd.Pc9xWire makes later targets of
        // the same command reuse it through the earlier precomputed-wire branch, so every modern
        // peer sees one id.
        if (p[0] == "PC12" && p.Length >= 8)
        {
            if (!ids.TryNext(DateTime.UtcNow, out string id)) return null;
            string to = p[6] == "1" ? "WX" : p[4] == "*" ? "SYSOP" : p[2];
            var m = new Pc9xMessage { Origin = om.ThisNode.Call, Id = id, To = to, From = p[1], Via = "*", Text = p[3], OriginalNode = p[5], Ip = LocalMessageIp(cmd, p[1], p[5]), Hops = 99 };
            cmd.Pc9xWire = m.Encode(99); return cmd.Pc9xWire;
        }
        return wire;
        }
    }
    /// <summary>
    /// Held PC11 spots expire on every call, while peer maintenance, export and projection run at
    /// most once per second.
    /// </summary>
    internal void Tick(DateTime now)
    {
        RefreshPublicAddress(now);
        lock (gate)
        {
            ExpireWaitingPc11(now);
            if (now < nextTick) return; nextTick = now.AddSeconds(1);
            // ARC6-framed connections get a Peer even before they send any PC9x line.
            foreach (var c in Direct().Where(c => c.ArxPc9xSelected)) GetPeer(c, now);
            foreach (Peer p in peers.Values.ToArray())
            {
                // Peers that are no longer live are removed. An expired session is closed and
                // disconnected here and removed on a later tick once it is no longer live.
                if (!Live(p)) { Remove(p); continue; }
                if (p.Session.Expired(now)) { p.Session.Close(); p.Connection.Disconnect(); continue; }
                if (p.Session.Mode == Pc9xMode.Pc9x)
                {
                    // Keepalive and configuration are each re-sent hourly to peers in Pc9x mode.
                    if (now >= p.Session.NextKeepalive) { Send(p, Keepalive(p, now)); p.Session.NextKeepalive = now.AddHours(1); }
                    if (now >= p.Session.NextConfig) { Send(p, Configuration(now)); p.Session.NextConfig = now.AddHours(1); }
                }
            }
            topology.SetLocalUsers(LocalUsers()); topology.Expire(now);
            // The local configuration is compared and exported at most every two seconds, and
            // Project runs on every tick because it returns early when nothing has changed.
            if (now >= nextLocalRefresh) { ExportChanges(now); nextLocalRefresh = now.AddSeconds(2); }
            Project();
        }
    }
    DateTime nextLocalRefresh, nextTick, nextAddressRefresh;
    string addressSetting, lastAddressFailure;
    int addressRefreshRunning;
    /// <summary>
    /// The first export of an origin sends a full C. After that, a change in the second "^" field
    /// sends a new C, while other changes send D for the removed fields and A for the added fields
    /// from the third field on. Old "x^y^5A^1U" and new "x^y^5A^7B" give D "^1U" and A "^7B".
    /// </summary>
    private void ExportChanges(DateTime now)
    {
        var desired = new Dictionary<string, string>(StringComparer.Ordinal);
        string localConfig = LocalConfigurationPayload();
        // Without a public address nothing is sent and exported keeps its old contents.
        if (localConfig == null) return;
        desired[om.ThisNode.Call] = localConfig;
        foreach (var kv in desired)
        {
            if (!exported.TryGetValue(kv.Key, out string old)) SendModern(New92(kv.Key, "C", kv.Value, now));
            else if (old != kv.Value)
            {
                string[] a = old.Split('^'), b = kv.Value.Split('^');
                if (a[1] != b[1]) SendModern(New92(kv.Key, "C", kv.Value, now));
                else
                {
                    string[] remove = a.Skip(2).Except(b.Skip(2), StringComparer.Ordinal).ToArray(), add = b.Skip(2).Except(a.Skip(2), StringComparer.Ordinal).ToArray();
                    if (remove.Length != 0) SendModern(New92(kv.Key, "D", "^" + string.Join("^", remove), now));
                    if (add.Length != 0) SendModern(New92(kv.Key, "A", "^" + string.Join("^", add), now));
                }
            }
        }
        // Rebuilt from desired, so only origins in the current local configuration remain.
        exported.Clear();
        foreach (var kv in desired) exported[kv.Key] = kv.Value;
    }
    /// <summary>
    /// Sends only to peers in Pc9x mode; the "A^" and "D^" deltas assume the receiver already holds
    /// the earlier C.
    /// </summary>
    private void SendModern(string packet) { foreach (Peer p in peers.Values.Where(p => p.Session.Mode == Pc9xMode.Pc9x)) Send(p, packet); }
    private void ForwardLegacyTransit(ArcConnect source, string wire)
    {
        // Only authenticated legacy PCxx links may receive transit data.
        foreach (var peer in Direct().Where(c => c.ConnectState == ArcInterfaces.ConnectStateType.PcxxNode && c.Id != source.Id && ReadyForTopology(c) && !Modern(c)))
            peer.Send(wire);
    }
    /// <summary>
    /// Keeps the digit width and any trailing "^" or "~": "^H10^~" becomes "^H09^~" and "^H05^"
    /// becomes "^H04^". A line with hop 1 or 0, or without a hop suffix, yields null, which callers
    /// take as "do not relay".
    /// </summary>
    private static string DecrementHop(string wire)
    {
        if (string.IsNullOrEmpty(wire)) return null;
        Match m = Regex.Match(wire, @"\^H([0-9]{1,2})(\^?~?)$");
        if (!m.Success) return null;
        string raw = m.Groups[1].Value;
        int hop = int.Parse(raw, CultureInfo.InvariantCulture);
        return hop <= 1 ? null : wire.Substring(0, m.Index) + "^H" + (hop - 1).ToString(new string('0', raw.Length), CultureInfo.InvariantCulture) + m.Groups[2].Value;
    }
    /// <summary>
    /// Mirrors the topology as synthetic ArcConnect children. It returns at once when neither the
    /// topology view version nor the direct key changed. If the joined components match the last
    /// projection, only the versions are recorded; if only user edges changed, TryProjectUsers
    /// patches users. Otherwise everything is rebuilt, reusing earlier items by key and detaching
    /// any that are no longer wanted.
    /// </summary>
    private void Project()
    {
        var direct = Direct();
        // The direct key records each direct connection's Id, call and node or user role, so a
        // reconnect or a role change forces a new projection even when the topology is unchanged.
        string directKey = string.Join("|", direct.OrderBy(c => c.Id).Select(c => c.Id.ToString("N") + ":" + c.Call + ":" + (IsNode(c) ? "N" : "U")));
        long topologyVersion = topology.ViewVersion;
        if (topologyVersion == projectedViewVersion && directKey == projectedDirectKey) return;
        projectionIdentities = topology.IdentitySnapshot();
        var routes = topology.RouteSnapshot();
        topology.ProjectionRelationships(routes, out string[][] edges, out string[][] publishable);
        var nodes = topology.Nodes(false, routes);
        var localUsers = LocalUsers().ToHashSet(StringComparer.Ordinal);
        var users = topology.Nodes(true, routes).Select(s => "N^" + s).Concat(publishable.Where(e => e[3] == "U").Select(e => "U^" + e[1] + "^" + e[2])).ToHashSet(StringComparer.Ordinal);
        string nodeComponent = string.Join("|", nodes.OrderBy(s => s).Select(s => s + ":" + ProjectionIdentity(s) + ":" + string.Join(",", routes[s])));
        string edgeComponent = string.Join("|", edges.Select(e => string.Join("^", e)).OrderBy(s => s));
        string[] components = {
            nodeComponent, edgeComponent, string.Join(",", localUsers.OrderBy(s => s)),
            string.Join("|", users.OrderBy(s => s)), directKey };
        if (SameProjectionComponents(components, projectionComponents)) { projectedViewVersion = topologyVersion; projectedDirectKey = directKey; return; }
        if (TryProjectUsers(direct, edges, localUsers, components, topologyVersion)) { projectionComponents = components; projectedViewVersion = topologyVersion; projectedDirectKey = directKey; incrementalUserProjections++; return; }
        fullProjections++;
        // Earlier items are looked up by "N^call" for nodes and "U^parent^call" for users, so they
        // keep their Id across rebuilds.
        var previousLookup = projected.Values.ToDictionary(c => (IsNode(c) ? "N^" : "U^" + c.Parent.Call + "^") + c.Call, StringComparer.Ordinal);
        var retained = new HashSet<Guid>();
        // Starts with the real direct node connections, so users of a direct peer attach to its
        // actual connection rather than to a synthetic copy.
        var projectedNodes = direct.Where(IsNode).GroupBy(c => c.Call).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (string call in nodes)
        {
            if (projectedNodes.ContainsKey(call) || call == om.ThisNode.Call) continue;
            // A remote node is placed under the first direct connection, in Direct order, whose
            // call appears in its route set; a node with no such connection is not shown.
            var parent = direct.FirstOrDefault(c => routes[call].Contains(c.Call));
            if (parent == null) continue;
            var item = previousLookup.TryGetValue("N^" + call, out var value) ? value : new ArcConnect(om, call) { ConnectState = ArcInterfaces.ConnectStateType.Pc92Node, IsVisible = true, SignedIn = true };
            AttachProjection(item, parent); item.Here = IdentityHere(call); item.SwVersion = IdentityVersion(call); retained.Add(item.Id); projectedNodes[call] = item;
        }
        foreach (var e in edges.Where(e => e[3] == "U").GroupBy(e => e[1] + "^" + e[2]).Select(g => g.First()))
        {
            // A user edge is skipped when its node has no projected parent or when the call is
            // connected locally.
            if (!projectedNodes.TryGetValue(e[1], out var parent) || localUsers.Contains(e[2])) continue;
            var item = previousLookup.TryGetValue("U^" + e[1] + "^" + e[2], out var value) ? value : new ArcConnect(om, e[2]) { ConnectState = ArcInterfaces.ConnectStateType.Pc92User, IsVisible = true, SignedIn = true };
            string identity = topology.UserIdentity(e[0], e[1], e[2]);
            int colon = (identity ?? "").IndexOf(':');
            item.Pc9xReportedUserIp = colon < 0 ? null : Pc9xMessage.NormalizeIp(identity.Substring(colon + 1));
            item.Pc9xReportingNode = e[0];
            AttachProjection(item, parent); item.Here = IdentityHere(e[2]); retained.Add(item.Id);
        }
        foreach (ArcConnect extra in projected.Values.Where(c => !retained.Contains(c.Id)).ToArray())
        {
            if (extra.Parent != null) { extra.Parent.ArcConnects.TryRemove(extra.Id, out _); }
            projected.Remove(extra.Id);
        }
        projectionNodes = projectedNodes;
        projectionUsers = null;
        projectionDirectOrder = direct.Select(c => c.Id).ToArray();
        projectionComponents = components;
        projectedViewVersion = topologyVersion;
        projectedDirectKey = directKey;
    }
    private bool TryProjectUsers(ArcConnect[] direct, string[][] edges, HashSet<string> localUsers, string[] components, long viewVersion)
    {
        // Incremental work is allowed only when the topology's last change was a user edit,
        // meaning the user edit version equals this view version and the previous projection was
        // exactly one version earlier. The node, local-user and direct components and the direct
        // order must also be unchanged.
        if (projectionNodes == null || projectionComponents == null
            || topology.UserEditVersion != viewVersion
            || projectedViewVersion != viewVersion - 1
            || components[0] != projectionComponents[0]
            || components[2] != projectionComponents[2]
            || components[4] != projectionComponents[4]
            || !direct.Select(c => c.Id).SequenceEqual(projectionDirectOrder)) return false;
        if (projectionUsers == null)
            projectionUsers = projected.Values.Where(c => !IsNode(c)).ToDictionary(c => "U^" + c.Parent.Call + "^" + c.Call, StringComparer.Ordinal);
        // Any cached user that has lost its parent, changed key or left projected forces a full
        // rebuild.
        foreach (var pair in projectionUsers)
            if (pair.Value.Parent == null || pair.Key != "U^" + pair.Value.Parent.Call + "^" + pair.Value.Call || !projected.ContainsKey(pair.Value.Id)) return false;
        // Nodes are re-attached and their Here and SwVersion are refreshed from the new identity
        // snapshot.
        foreach (var pair in projectionNodes)
        {
            ArcConnect item = pair.Value;
            if (!projected.ContainsKey(item.Id)) continue;
            AttachProjection(item, item.Parent);
            item.Here = IdentityHere(pair.Key); item.SwVersion = IdentityVersion(pair.Key);
        }
        var retained = new HashSet<string>(StringComparer.Ordinal);
        // retained collects the user keys seen in this pass; a repeated key is skipped, and cached
        // users not seen are removed afterwards.
        foreach (var edge in edges)
        {
            if (edge[3] != "U") continue;
            string key = "U^" + edge[1] + "^" + edge[2];
            if (!retained.Add(key) || !projectionNodes.TryGetValue(edge[1], out var parent) || localUsers.Contains(edge[2])) continue;
            if (!projectionUsers.TryGetValue(key, out var item))
            {
                item = new ArcConnect(om, edge[2]) { ConnectState = ArcInterfaces.ConnectStateType.Pc92User, IsVisible = true, SignedIn = true };
                projectionUsers[key] = item;
            }
            string identity = topology.UserIdentity(edge[0], edge[1], edge[2]);
            int colon = (identity ?? "").IndexOf(':');
            item.Pc9xReportedUserIp = colon < 0 ? null : Pc9xMessage.NormalizeIp(identity.Substring(colon + 1));
            item.Pc9xReportingNode = edge[0];
            AttachProjection(item, parent); item.Here = IdentityHere(edge[2]);
        }
        foreach (var pair in projectionUsers.Where(p => !retained.Contains(p.Key)).ToArray())
        {
            if (pair.Value.Parent != null) { pair.Value.Parent.ArcConnects.TryRemove(pair.Value.Id, out _); }
            projected.Remove(pair.Value.Id);
            projectionUsers.Remove(pair.Key);
        }
        return true;
    }
    /// <summary>
    /// Compares total lengths first. At the first component that differs, equal lengths mean the
    /// text differs; otherwise the rest is compared as if joined with ";". For ["ab","c"] and
    /// ["a","bc"] the totals match but "ab;c" and "a;bc" differ at the second character, so the
    /// result is false.
    /// </summary>
    private static bool SameProjectionComponents(string[] current, string[] previous)
    {
        if (previous == null) return false;
        long currentSize = 0, previousSize = 0;
        for (int i = 0; i < current.Length; i++) { currentSize += current[i].Length; previousSize += previous[i].Length; }
        if (currentSize != previousSize) return false;
        for (int i = 0; i < current.Length; i++)
        {
            if (string.Equals(current[i], previous[i], StringComparison.Ordinal)) continue;
            return current[i].Length != previous[i].Length && SameJoinedProjection(current, previous, i);
        }
        return true;
    }
    /// <summary>
    /// Walks both arrays as 2n-1 virtual segments, with components at even indexes and ";" at odd
    /// ones, comparing the longest shared chunk at each step without building the joined strings.
    /// </summary>
    private static bool SameJoinedProjection(string[] current, string[] previous, int start)
    {
        int c = start * 2, p = start * 2;
        int ci = 0, pi = 0;
        int currentEnd = current.Length * 2 - 1, previousEnd = previous.Length * 2 - 1;
        while (true)
        {
            while (c < currentEnd && ci == ProjectionSegment(current, c).Length) { c++; ci = 0; }
            while (p < previousEnd && pi == ProjectionSegment(previous, p).Length) { p++; pi = 0; }
            if (c == currentEnd || p == previousEnd) return c == currentEnd && p == previousEnd;
            string currentSegment = ProjectionSegment(current, c), previousSegment = ProjectionSegment(previous, p);
            int length = Math.Min(currentSegment.Length - ci, previousSegment.Length - pi);
            if (string.CompareOrdinal(currentSegment, ci, previousSegment, pi, length) != 0) return false;
            ci += length; pi += length;
        }
    }
    private static string ProjectionSegment(string[] components, int index)
        => index % 2 == 0 ? components[index / 2] : ";";
    /// <summary>
    /// Moves the item out of a previous parent's children if needed, adds it under the new parent
    /// and records it in projected.
    /// </summary>
    private void AttachProjection(ArcConnect item, ArcConnect parent)
    {
        if (item.Parent != parent)
        {
            if (item.Parent != null) item.Parent.ArcConnects.TryRemove(item.Id, out _);
            item.Parent = parent;
        }
        parent.ArcConnects.TryAdd(item.Id, item);
        projected[item.Id] = item;
    }

    internal bool CanPublishProjection(ArcConnect item)
    {
        // Projected items are mirrors of remote state, so this returns false for them and true for
        // real connections.
        lock (gate) return !projected.ContainsKey(item.Id);
    }
    /// <summary>
    /// The identity's first character is read as a digit: bit 0 clear gives "0", so "4..." gives
    /// "0"; bit 0 set, or no identity, gives "1".
    /// </summary>
    private string IdentityHere(string call)
    {
        string identity = ProjectionIdentity(call);
        return identity != null && (identity[0] - 48 & 1) == 0 ? "0" : "1";
    }
    /// <summary>
    /// Uses the second ":" field when it is 1 to 8 digits, and "5000" otherwise.
    /// </summary>
    private string IdentityVersion(string call)
    {
        string[] fields = (ProjectionIdentity(call) ?? "").Split(':');
        return fields.Length > 1 && Regex.IsMatch(fields[1], @"\A[0-9]{1,8}\z") ? fields[1] : "5000";
    }
    private string ProjectionIdentity(string call)
    {
        return projectionIdentities.TryGetValue(call, out string identity) ? identity : null;
    }
    /// <summary>
    /// Removes the trailing hop suffix, so copies of one legacy line with different hop counts
    /// share a key.
    /// </summary>
    private static string LegacyKey(string wire)
    {
        return "L^" + Regex.Replace(wire, @"\^H[0-9]+\^?~?$", "");
    }
    /// <summary>
    /// The local set holds the nodes PC92 knows, minus the legacy direct peers, plus this node. For
    /// PC19, groups of four fields are dropped when their call is local:
    /// "PC19^1^A^0^5000^1^B^0^5000^H5^" with B known becomes "PC19^1^A^0^5000^H5^", and null if no
    /// group remains. Other heads are dropped whole when their call (field 2 for PC17, field 1
    /// otherwise) is local.
    /// </summary>
    private string FilterLegacy(string wire)
    {
        var local = topology.Nodes(false, null).ToHashSet(StringComparer.Ordinal);
        foreach (var peer in Direct().Where(c => IsNode(c) && !Modern(c))) local.Remove(peer.Call);
        local.Add(om.ThisNode.Call);
        string[] p = wire.TrimEnd('~', '^').Split('^');
        if (p[0] == "PC19")
        {
            var kept = new List<string>();
            for (int i = 1; i < p.Length - 1; i += 4) if (!local.Contains(p[i + 1])) kept.AddRange(p.Skip(i).Take(4));
            return kept.Count == 0 ? null : "PC19^" + string.Join("^", kept) + "^" + p.Last() + "^";
        }
        string inspected = p[0] == "PC17" ? p[2] : p[1];
        return local.Contains(inspected) ? null : wire;
    }
    /// <summary>
    /// Breadth-first search of the connection tree under root that gives up after 8192 distinct
    /// connections.
    /// </summary>
    private static bool HasCall(ArcConnect root, string call)
    {
        var q = new Queue<ArcConnect>(); var seen = new HashSet<Guid>(); q.Enqueue(root);
        while (q.Count > 0 && seen.Count < 8192)
        {
            ArcConnect c = q.Dequeue();
            if (!seen.Add(c.Id)) continue;
            if (c.Call == call) return true;
            foreach (ArcConnect child in c.ArcConnects.Values) q.Enqueue(child);
        }
        return false;
    }
    private static bool ValidLegacy(string wire)
    {
        // Lines over 1,048,576 characters or with characters outside printable ASCII are rejected
        // before they are split.
        if (wire.Length > 1048576 || wire.Any(c => c < 32 || c > 126)) return false;
        string[] p = wire.TrimEnd('~', '^').Split('^');
        // After trimming, a line needs at least four fields, and its last field must be "H"
        // followed by one or two digits.
        if (p.Length < 4 || !Regex.IsMatch(p.Last(), @"\AH[0-9]{1,2}\z")) return false;
        if (p[0] == "PC19")
        {
            // PC19 carries groups of four between the head and the hop: a 0/1 flag, a call, one
            // unchecked field and a 1 to 8 digit number.
            if ((p.Length - 2) % 4 != 0) return false;
            for (int i = 1; i < p.Length - 1; i += 4)
                if ((p[i] != "0" && p[i] != "1") || !Pc92Frame.IsCall(p[i + 1]) || !Regex.IsMatch(p[i + 3], @"\A[0-9]{1,8}\z")) return false;
            return true;
        }
        if (!Pc92Frame.IsCall(p[1])) return false;
        if (p[0] == "PC17") return p.Length == 4 && Pc92Frame.IsCall(p[2]);
        if (p[0] == "PC21") return p.Length == 4;
        // The remaining heads, reached as PC16, must carry middle fields of three space-separated
        // parts: a call, anything, and "0" or "1".
        for (int i = 2; i < p.Length - 1; i++) { string[] inspect = p[i].Split(' '); if (inspect.Length != 3 || !Pc92Frame.IsCall(inspect[0]) || (inspect[2] != "0" && inspect[2] != "1")) return false; }
        return true;
    }
    /// <summary>
    /// Passing MaxValue makes every held spot due, so each one whose session is still live is
    /// executed immediately.
    /// </summary>
    internal void DrainWaitingPc11()
    {
        lock (gate) ExpireWaitingPc11(DateTime.MaxValue);
    }

    long incrementalUserProjections, fullProjections;

    private sealed class WaitingPc11
    {
        internal NodeUserCmd Command;
        internal DateTime Due;
    }

    string projectedDirectKey;
    string[] projectionComponents;
    Dictionary<string, ArcConnect> projectionNodes;
    Dictionary<string, ArcConnect> projectionUsers;
    Guid[] projectionDirectOrder;
    /// <summary>Builds the duplicate key of a PC11 spot from frequency, DX
    /// call, observation time, spotter and origin node; null when the line
    /// is not a well-formed spot.</summary>
    private static string SpotKey(string wire)
    {
        // Lines over 2048 characters are refused before splitting.
        if (wire == null || wire.Length > 2048) return null;
        string[] part = wire.TrimEnd('~', '^').Split('^');
        if (part.Length != 9 || part[0] != "PC11") return null;
        string call = part[6];
        if (call.EndsWith("-#", StringComparison.OrdinalIgnoreCase)) return null;
        int hyphen = call.LastIndexOf('-');
        // A trailing hyphen followed only by digits is removed from the spotter call, so "X-2" and
        // "X" give the same key.
        if (hyphen > 0 && hyphen < call.Length - 1 && call.Substring(hyphen + 1).All(char.IsDigit)) call = call.Substring(0, hyphen);
        // Fields 3 and 4 must together match the "dd-MMM-yyyy HHmm'Z'" layout; the frequency must
        // be positive and the calls valid, or no key is produced.
        if (!decimal.TryParse(part[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal frequency) || frequency <= 0
            || !DateTime.TryParseExact(part[3] + " " + part[4], "dd-MMM-yyyy HHmm'Z'", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime observed)
            || !Pc92Frame.IsCall(part[2]) || !Pc92Frame.IsCall(call) || !Pc92Frame.IsCall(part[7])) return null;
        return frequency.ToString(CultureInfo.InvariantCulture) + "|" + part[2] + "|" + observed.Ticks.ToString(CultureInfo.InvariantCulture)
            + "|" + call + "|" + part[7];
    }

    /// <summary>
    /// Counts the receipt first. A spot that is an accepted duplicate or already held is counted as
    /// rejected and swallowed. At 4096 held spots it returns false so the caller runs the spot at
    /// once; otherwise the spot waits two seconds.
    /// </summary>
    private bool HoldPc11(NodeUserCmd cmd, string key, bool acceptedDuplicate, DateTime now)
    {
        cmd.CountDxReceipt();
        if (acceptedDuplicate || waitingPc11.ContainsKey(key))
        {
            cmd.CountDxRejection();
            pc11Repeated++;
            return true;
        }
        if (waitingPc11.Count >= 4096) { Capacity++; return false; }
        waitingPc11.Add(key, new WaitingPc11 { Command = cmd, Due = now.AddSeconds(2) });
        return true;
    }

    /// <summary>
    /// The PC61 version has already been executed, so the held PC11 is counted as rejected and
    /// dropped.
    /// </summary>
    private bool PromoteWaitingPc11(string key)
    {
        if (!waitingPc11.TryGetValue(key, out WaitingPc11 waiting)) return false;
        waiting.Command.CountDxRejection();
        waitingPc11.Remove(key);
        pc11Promoted++;
        return true;
    }

    /// <summary>
    /// Due spots are always removed, but they run only if the sending connection is still on the
    /// same session, connected and signed in; the rest are dropped without a count.
    /// </summary>
    private void ExpireWaitingPc11(DateTime now)
    {
        foreach (string key in waitingPc11.Where(item => item.Value.Due <= now).Select(item => item.Key).ToArray())
        {
            NodeUserCmd command = waitingPc11[key].Command;
            waitingPc11.Remove(key);
            if (command.Requester.IsCurrentPcxxSession(command.PcxxSessionVersion) && command.Requester.Io != null && command.Requester.Io.IsConnected && command.Requester.SignedIn)
            {
                pc11Expired++;
                new DxSpotPc11().Exec(command);
            }
        }
    }

    /// <summary>
    /// Per-connection state kept in peers; Status reads all of its counters.
    /// </summary>
    private sealed class Peer
    {
        internal ArcConnect Connection;
        internal Pc9xSession Session;
        /// <summary>
        /// Zero means the peer has no topology link; Receive92 sets it, and Remove or fallback
        /// releases it.
        /// </summary>
        internal long GraphToken;
        internal DateTime LastProtocolRx;
        internal long Accepted, Duplicate, Adjusted, Configurations, Keepalives, Requests20, Completions22, Replies22;
        internal long DirectTopologyUpdates, RelayedTopologyUpdates;
        internal readonly Dictionary<string, long> Rejections = new(StringComparer.Ordinal);
    }
}

/*
 * Enforces the rules for RBN feed connections: naming, one enabled feed per role, separate
 * endpoints for the two roles, and the pending-review state. Feeds gathers feed endpoints from
 * both the client list and the server list, turning each server entry into a Telnet ClientIoCfg
 * copy that keeps its Id. ReviewNeeded, DuplicatePorts and CanStart judge that combined set.
 * Validate and PersistChoices check an edited client list before it replaces the stored one. Feed
 * entries in the server list force a review, block a client on the same port from starting, and
 * are removed on save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcInterfaces.Io;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcServerConfig.Io
{
    public static class RbnFeedPolicy
    {
        /// <summary>
        /// Maps a role port to its display name: 7000 gives CW / RTTY, and every other port,
        /// including unexpected ones, gives FT Modes.
        /// </summary>
        public static string Name(int port) { return port == 7000 ? "CW / RTTY" : "FT Modes"; }
        public static void ValidateConnectionName(string name, Guid id, IEnumerable<ClientIoCfg> clients)
        {
            // Only ASCII letters and digits pass, so "N1" is accepted while an empty name, "N 1"
            // or an accented letter throws.
            if (string.IsNullOrEmpty(name) || name.Any(c => !(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9')))
                throw new InvalidOperationException("RBN connection names must contain one or more letters (A-Z) or digits (0-9), with no spaces or punctuation.");
            // Uniqueness is checked case-insensitively against the ConnectTo of every other
            // connection, not just feeds. The entry with the same Id is skipped, so keeping a name
            // unchanged passes.
            if (clients.Any(c => c != null && c.Id != id && string.Equals(c.ConnectTo, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Another connection already uses the name " + name + ". Choose a unique RBN connection name.");
        }
        /// <summary>
        /// Logins match when ConnectAs is identical. For a feed they also match when the saved
        /// call, passed through UtilsCallsign.GetNoSsidCall, equals the running call.
        /// </summary>
        public static bool SameRuntimeLogin(ClientIoCfg saved, ClientIoCfg running)
        {
            return string.Equals(saved.ConnectAs, running.ConnectAs, StringComparison.Ordinal)
                || (RbnFeedEndpoint.IsFeed(saved) && string.Equals(UtilsCallsign.GetNoSsidCall(saved.ConnectAs), running.ConnectAs, StringComparison.Ordinal));
        }
        public static bool IsFeed(ArcShared.ServerIoCfg cfg) { return cfg != null && RbnFeedEndpoint.Kind(cfg.IpAddress, cfg.Port) != RbnFeedKind.None; }
        public static IEnumerable<ClientIoCfg> Feeds(ArcServerCfg config)
        {
            return config.IoDevices.Client.List.Where(RbnFeedEndpoint.IsFeed)
                .Concat(config.IoDevices.Server.List.Where(IsFeed).Select(s => new ClientIoCfg(ClientIoType.Telnet, s.Description,
                    s.Enabled, s.IpAddress, s.Port, s.ConnectTo, s.ConnectAs, s.Password) { Id = s.Id }));
        }
        /// <summary>
        /// Review is needed when the pending flag is set, when any feed sits in the server list,
        /// when two enabled feeds share a role port, or when two enabled feeds with different Ids
        /// share an address.
        /// </summary>
        public static bool ReviewNeeded(ArcServerCfg config)
        {
            var feeds = Feeds(config).Where(c => c.Enabled).ToArray();
            return config.RbnReviewPending || config.IoDevices.Server.List.Any(IsFeed) || DuplicatePorts(feeds).Length > 0
                || feeds.Any(c => feeds.Any(other => other.Id != c.Id && RbnFeedEndpoint.SameAddress(c, other)));
        }
        /// <summary>
        /// Groups enabled feeds by role port and returns each port used more than once. Nulls,
        /// disabled entries and non-feeds never count.
        /// </summary>
        public static int[] DuplicatePorts(IEnumerable<ClientIoCfg> clients)
        {
            return clients.Where(c => c != null && c.Enabled && RbnFeedEndpoint.IsFeed(c)).GroupBy(RbnFeedEndpoint.RolePort)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
        }
        public static void ValidateEnable(IEnumerable<ClientIoCfg> clients, ClientIoCfg selected)
        {
            LegacyTelnetPolicy.ValidateEnable(selected);
            if (!RbnFeedEndpoint.IsFeed(selected)) return;
            RbnFeedEndpoint.ValidateAddress(selected.IpAddress, selected.Port);
            // A conflict is another enabled feed of the same kind or at the same address. The
            // message names the selected feed's role, not the conflicting feed's role.
            var other = clients.FirstOrDefault(c => c != null && c.Id != selected.Id && c.Enabled && RbnFeedEndpoint.IsFeed(c)
                && (RbnFeedEndpoint.Kind(c) == RbnFeedEndpoint.Kind(selected) || RbnFeedEndpoint.SameAddress(c, selected)));
            if (other != null) throw new InvalidOperationException(Name(RbnFeedEndpoint.RolePort(selected)) +
                " already has an enabled RBN feed: " + other.Description + " (" + other.IpAddress + ":" + other.Port + "). Choose the feed to keep in RBN Feeds.");
        }
        /// <summary>
        /// Unlike DuplicatePorts, the address checks and cross-role checks here include disabled
        /// feeds, so two roles sharing one endpoint fail even when one of them is off.
        /// </summary>
        public static void Validate(IEnumerable<ClientIoCfg> clients)
        {
            var feeds = clients.Where(RbnFeedEndpoint.IsFeed).ToArray();
            foreach (var feed in feeds) RbnFeedEndpoint.ValidateAddress(feed.IpAddress, feed.Port);
            for (var i = 0; i < feeds.Length; i++) for (var j = i + 1; j < feeds.Length; j++)
                if (RbnFeedEndpoint.Kind(feeds[i]) != RbnFeedEndpoint.Kind(feeds[j]) && RbnFeedEndpoint.SameAddress(feeds[i], feeds[j]))
                    throw new InvalidOperationException("CW / RTTY and FT Modes must use different endpoints.");
            var duplicate = DuplicatePorts(clients);
            if (duplicate.Length > 0) throw new InvalidOperationException("Only one RBN feed per role may be enabled for this instance. Review " +
                string.Join(", ", duplicate.Select(Name)) + " in RBN Feeds.");
        }
        /// <summary>
        /// Names are checked only for feeds that are new or renamed compared with the stored
        /// configuration. The list is then applied, server-side feeds are dropped and both review
        /// flags are cleared before saving. If save throws, all four values are restored and the
        /// exception is rethrown.
        /// </summary>
        public static void PersistChoices(ArcServerCfg cfg, List<ClientIoCfg> clients, Action save)
        {
            var oldFeeds = Feeds(cfg).ToArray();
            foreach (var feed in clients.Where(RbnFeedEndpoint.IsFeed))
                if (!oldFeeds.Any(old => old.Id == feed.Id && string.Equals(old.ConnectTo, feed.ConnectTo, StringComparison.Ordinal)))
                    ValidateConnectionName(feed.ConnectTo, feed.Id, clients);
            Validate(clients);
            var oldClients = cfg.IoDevices.Client.List;
            var oldServers = cfg.IoDevices.Server.List;
            var reviewPending = cfg.RbnReviewPending;
            var suggestedFt = cfg.RbnSuggestedFtEnable;
            cfg.IoDevices.Client.List = clients;
            cfg.IoDevices.Server.List = oldServers.Where(s => !IsFeed(s)).ToList();
            cfg.RbnReviewPending = false;
            cfg.RbnSuggestedFtEnable = false;
            try { save(); }
            catch
            {
                cfg.IoDevices.Client.List = oldClients;
                cfg.IoDevices.Server.List = oldServers;
                cfg.RbnReviewPending = reviewPending;
                cfg.RbnSuggestedFtEnable = suggestedFt;
                throw;
            }
        }
        /// <summary>
        /// A connection that is not a feed may always start. A feed may start only when its role
        /// port is not duplicated, no other enabled feed shares its address, no server entry is a
        /// feed on that port, and, for FT Modes, no review is pending.
        /// </summary>
        public static bool CanStart(ArcServerCfg config, ClientIoCfg selected)
        {
            return !RbnFeedEndpoint.IsFeed(selected) || (!DuplicatePorts(Feeds(config)).Contains(RbnFeedEndpoint.RolePort(selected))
                && !Feeds(config).Any(c => c.Id != selected.Id && c.Enabled && RbnFeedEndpoint.SameAddress(c, selected))
                && !config.IoDevices.Server.List.Any(s => IsFeed(s) && s.Port == RbnFeedEndpoint.RolePort(selected))
                && (RbnFeedEndpoint.Kind(selected) != RbnFeedKind.FtModes || !config.RbnReviewPending));
        }
    }
}

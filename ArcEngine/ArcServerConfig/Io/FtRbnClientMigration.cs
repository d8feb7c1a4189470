/*
 * Upgrades a server configuration to RBN client revision 3. Apply leaves configs at revision 3 or
 * above untouched and throws if the I/O lists are missing. Below revision 2 it adds a CW and an FT
 * reverse beacon client for any port that no existing feed covers. It then recomputes the review
 * and suggestion flags. Each change is appended to the caller's list as a name, old value and new
 * value triple.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ArcInterfaces.Io;
using ArcShared;

namespace ArcEngine.ArcServerConfig.Io
{
    internal static class FtRbnClientMigration
    {
        internal static bool Apply(ArcServerCfg cfg, string nodeCall, System.Collections.Generic.List<string[]> changes)
        {
            // A false return means cfg was not changed; a second call after a successful run
            // returns here.
            if (cfg.FtRbnClientRevision >= 3) return false;
            if (cfg.IoDevices == null || cfg.IoDevices.Client == null || cfg.IoDevices.Client.List == null
                || cfg.IoDevices.Server == null || cfg.IoDevices.Server.List == null)
                throw new InvalidDataException("Cannot provision RBN feeds: missing I/O configuration.");
            // The old revision is kept so the change record shows the starting value, for example
            // "0" to "3".
            int old = cfg.FtRbnClientRevision;
            if (old < 2)
            {
                AddMissing(cfg, nodeCall, changes, 7000, "CW", "Reverse Beacon CW/RTTY");
                AddMissing(cfg, nodeCall, changes, 7001, "FT", "Reverse Beacon FT Modes");
            }
            // The review stays pending unless an enabled FT feed exists. An FT enable is suggested
            // only when no FT feed is enabled but a CW/RTTY feed is.
            bool active = RbnFeedPolicy.Feeds(cfg).Any(c => RbnFeedEndpoint.Kind(c) == RbnFeedKind.FtModes && c.Enabled);
            cfg.RbnReviewPending = !active;
            cfg.RbnSuggestedFtEnable = !active && RbnFeedPolicy.Feeds(cfg).Any(c => RbnFeedEndpoint.Kind(c) == RbnFeedKind.CwRtty && c.Enabled);
            cfg.FtRbnClientRevision = 3;
            changes.Add(new[] { "FtRbnClientRevision", old.ToString(CultureInfo.InvariantCulture), "3" });
            if (cfg.RbnReviewPending) changes.Add(new[] { "RbnReviewPending", "False", "True" });
            return true;
        }
        private static void AddMissing(ArcServerCfg cfg, string nodeCall, System.Collections.Generic.List<string[]> changes, int port, string prefix, string description)
        {
            var clients = cfg.IoDevices.Client.List;
            // RolePort yields 7001 for every non-CW feed, so an FT client on port 7002 already
            // counts as covering 7001.
            if (!clients.Exists(c => RbnFeedEndpoint.IsFeed(c) && RbnFeedEndpoint.RolePort(c) == port)
                && !cfg.IoDevices.Server.List.Exists(s => RbnFeedPolicy.IsFeed(s) && s.Port == port))
            {
                string identity;
                // The smallest unused number wins, matched against ConnectTo without regard to
                // case. For example, if CW1RBN is taken, CW2RBN is chosen.
                for (int i = 1; ; i++)
                {
                    identity = prefix + i.ToString(CultureInfo.InvariantCulture) + "RBN";
                    if (!clients.Exists(c => c != null && string.Equals(c.ConnectTo, identity, StringComparison.OrdinalIgnoreCase))) break;
                }
                clients.Add(new ClientIoCfg(ClientIoType.Telnet, description, false,
                    "telnet.reversebeacon.net", port, identity, nodeCall, string.Empty));
                changes.Add(new[] { "IoDevices/Client/" + identity, "(absent)",
                    "telnet.reversebeacon.net:" + port.ToString(CultureInfo.InvariantCulture) + "; disabled" });
            }
        }
    }
}

/*
 * Classifies client connections as reverse beacon CW/RTTY or FT feeds and normalizes host names
 * for comparison. An explicit RbnFeedRole decides the kind. Otherwise the host and port decide it,
 * and the other helpers build on that Kind result.
 */
using System;
using ArcInterfaces.Io;

namespace ArcEngine.ArcServerConfig.Io
{
    public static class RbnFeedEndpoint
    {
        private const string Domain = "reversebeacon.net";

        public static bool IsFeed(ClientIoCfg cfg) { return Kind(cfg) != RbnFeedKind.None; }

        /// <summary>
        /// RBN feeds follow their own per-kind logging switch whether or not the spot was accepted.
        /// Any other client always captures rejected spots, and it captures accepted ones only when
        /// LogTelnetSpotFeedDetails is on.
        /// </summary>
        internal static bool CaptureSpotDetail(ClientIoCfg cfg, AppLogCfg logging, bool acceptedSpot)
        {
            switch (Kind(cfg))
            {
                case RbnFeedKind.CwRtty: return logging.LogRbnCwRttyTraffic;
                case RbnFeedKind.FtModes: return logging.LogRbnFtTraffic;
                default: return !acceptedSpot || logging.LogTelnetSpotFeedDetails;
            }
        }

        public static RbnFeedKind Kind(ClientIoCfg cfg)
        {
            if (cfg == null) return RbnFeedKind.None;
            if (cfg.RbnFeedRole == "CwRtty") return RbnFeedKind.CwRtty;
            if (cfg.RbnFeedRole == "FtModes") return RbnFeedKind.FtModes;
            return Kind(cfg.IpAddress, cfg.Port);
        }

        public static int RolePort(ClientIoCfg cfg) { return Kind(cfg) == RbnFeedKind.CwRtty ? 7000 : 7001; }

        public static string Host(string host)
        {
            // Brackets are stripped and IP literals are rewritten in canonical form, so "[::0001]"
            // becomes "::1". Names lose trailing dots and case, so "Host.Example." becomes
            // "host.example".
            host = (host ?? "").Trim();
            if (host.StartsWith("[") && host.EndsWith("]")) host = host.Substring(1, host.Length - 2);
            System.Net.IPAddress ip;
            return System.Net.IPAddress.TryParse(host, out ip)
                ? ip.ToString()
                : host.TrimEnd('.').ToLowerInvariant();
        }

        public static void ValidateAddress(string host, int port)
        {
            // This rejects ports outside 1 to 65535 and any host that CheckHostName cannot
            // classify, such as an empty string or one containing a scheme.
            if (port < 1 || port > 65535 || Uri.CheckHostName(Host(host)) == UriHostNameType.Unknown)
                throw new InvalidOperationException("Enter a DNS hostname or IP address and a port from 1 to 65535; omit URL schemes and paths.");
        }

        public static bool SameAddress(ClientIoCfg a, ClientIoCfg b)
        {
            return a.Port == b.Port && string.Equals(Host(a.IpAddress), Host(b.IpAddress), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is true when no role is set or when the role agrees with the address; FtModes on
        /// port 7000 is not standard.
        /// </summary>
        public static bool IsStandard(ClientIoCfg cfg) { return Kind(cfg.IpAddress, cfg.Port) == Kind(cfg); }

        public static RbnFeedKind Kind(string hostname, int port)
        {
            if (port != 7000 && port != 7001 && port != 7002) return RbnFeedKind.None;
            string host = (hostname ?? string.Empty).Trim().TrimEnd('.');
            if (Uri.CheckHostName(host) != UriHostNameType.Dns) return RbnFeedKind.None;
            if (!string.Equals(host, Domain, StringComparison.OrdinalIgnoreCase)
                && !(host.Length > Domain.Length + 1 && host.EndsWith("." + Domain, StringComparison.OrdinalIgnoreCase)))
                return RbnFeedKind.None;
            // Port 7000 is CW/RTTY, while 7001 and 7002 both map to FT. IP literals were already
            // rejected above, and only DNS names under the domain reach this line.
            return port == 7000 ? RbnFeedKind.CwRtty : RbnFeedKind.FtModes;
        }
    }
}

using System;
using System.Net;
using ArcInterfaces.Io;

namespace ArcShared.ArcIo.Tcp
{
    /// <summary>
    /// Address texts for connection history and logs.
    /// </summary>
    public static class TcpConnectionAddress
    {
        /// <summary>
        /// The remote IP address of a link. For an outgoing link to a host name the name follows
        /// in brackets, e.g. "192.0.2.7 (node.example)". Null when the link has no address.
        /// </summary>
        public static string RemoteIp(IIoClient io)
        {
            if (io == null || string.IsNullOrEmpty(io.EndPoint)) return null;
            var host = io.IoCfg == null ? null : (io.IoCfg.IpAddress ?? string.Empty).Trim();
            IPAddress ignored;
            if (string.IsNullOrEmpty(host) || IPAddress.TryParse(host.Trim('[', ']'), out ignored))
                return io.EndPoint;
            return io.EndPoint + " (" + host + ")";
        }

        /// <summary>
        /// "host:port", with an IPv6 address in brackets, e.g. "[::1]:7300".
        /// </summary>
        public static string Host(string host, int port)
        {
            host = (host ?? string.Empty).Trim();
            IPAddress address;
            if (IPAddress.TryParse(host.Trim('[', ']'), out address)
                && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                host = "[" + address + "]";
            return host + ":" + port;
        }
    }
}

using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ArcServer
{
    /// <summary>
    /// Checks, before an imported configuration is published, that the TCP ports it listens on
    /// can be bound on this computer.
    /// </summary>
    internal static class StartupPortCheck
    {
        /// <summary>
        /// Returns a message naming the first port that cannot be bound, or null when every port
        /// is free. Each port is bound on all addresses and released at once.
        /// </summary>
        internal static string FindProblem(IEnumerable<int> ports)
        {
            if (ports == null)
                return null;
            foreach (var port in new SortedSet<int>(ports))
            {
                if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
                    return "TCP port " + port + " is not a valid port number.";
                if (port == 0)
                    continue;
                var listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                }
                catch (SocketException ex)
                {
                    return "TCP port " + port + " is already in use on this computer (" + ex.Message + "). Stop the program using it or change the port before starting this instance.";
                }
                finally
                {
                    listener.Stop();
                }
            }
            return null;
        }
    }
}

using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ArcShared.ArcUtils
{
    public static class UtilsWeb
    {
        /// <summary>
        /// The first IPv4 address bound to an operational, non-loopback network interface of this
        /// computer, or an empty string when there is none. No outside service is asked.
        /// </summary>
        public static string GetMyIpAddress()
        {
            try
            {
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                return address == null ? string.Empty : address.ToString();
            }
            catch (NetworkInformationException)
            {
                return string.Empty;
            }
        }
    }
}

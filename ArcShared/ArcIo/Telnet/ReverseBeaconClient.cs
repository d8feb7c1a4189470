using ArcInterfaces.Io;
using ArcShared.ArcUtils;

namespace ArcShared.ArcIo.Telnet
{
    /// <summary>
    /// Telnet link to a reverse-beacon (RBN) skimmer feed. The feed takes the login call without
    /// an SSID, so ConnectAs is used with its SSID removed.
    /// </summary>
    public sealed class ReverseBeaconClient : TelnetClient
    {
        public ReverseBeaconClient(IIoDeviceCfg ioCfg) : base(ioCfg)
        {
            if (!string.IsNullOrEmpty(ioCfg.ConnectAs))
                ioCfg.ConnectAs = UtilsCallsign.GetNoSsidCall(ioCfg.ConnectAs);
        }
    }
}

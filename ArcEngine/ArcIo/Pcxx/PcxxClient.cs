using ArcInterfaces.Io;
using ArcShared.ArcIo.Telnet;

namespace ArcEngine.ArcIo.Pcxx
{
    /// <summary>
    /// Outgoing PCxx/PC9x node link (DXSpider, CC-Cluster) over telnet. The peer's "login:"
    /// prompt arrives as its own message and is answered with ConnectAs; PC lines follow.
    /// </summary>
    public sealed class PcxxClient : TelnetClient
    {
        public PcxxClient(IIoDeviceCfg ioCfg) : base(ioCfg)
        {
        }
    }
}

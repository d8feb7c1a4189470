/*
 * Accepts node links over telnet and gives each one a new ArcConnect marked as a PCxx node, with a
 * unique pending name. Lines end with "\n" both on receive (EofChar, set before Start) and on send
 * (CrLf).
 */
using System.Reflection;
using System.Threading;
using ArcEngine.ArcObjs;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Telnet;
using log4net;

namespace ArcEngine.ArcIo.Pcxx
{
    /// <summary>
    /// Listener for incoming PCxx/PC9x node links (DXSpider, CC-Cluster). The connect sends
    /// "login:" and takes the first line as the peer's callsign.
    /// </summary>
    public sealed class PcxxServerIo
    {
        private static int _loginCnt;

        private readonly ObjectManager _om;
        internal readonly IIoServer IoServer;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public PcxxServerIo(ObjectManager om, IIoDeviceCfg ioDeviceCfg)
        {
            _om = om;

            IoServer = new TelnetServer(ioDeviceCfg);
            IoServer.OnConnectEvent += PcxxServerOnConnectEvent;
            IoServer.EofChar = "\n";
            IoServer.Start();
            _log.Info("PCxx server started: " + ioDeviceCfg.Description + " port " + ioDeviceCfg.Port);
        }

        private void PcxxServerOnConnectEvent(IIoClient ioClient)
        {
            // The counter is static and incremented atomically, so concurrent connects never share
            // a name; port 7300 with count 3 gives "Pending7300_3".
            var count = Interlocked.Increment(ref _loginCnt);
            string sname = "Pending" + ioClient.IoCfg.Port + "_" + count;

            // ConnectState is set in the initializer, so it is already PcxxNode when
            // InitializeIncomingConnection runs.
            ArcConnect con = new ArcConnect(_om, sname) { Io = ioClient, ConnectState = ArcInterfaces.ConnectStateType.PcxxNode };

            con.CrLf = "\n";
            con.InitializeIncomingConnection(_om.ThisNode);
        }
    }
}

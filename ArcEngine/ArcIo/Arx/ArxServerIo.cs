/*
 * Accepts connections on the framed transport and gives each one a new ArcConnect. The server's
 * EofChar is set to ArxServer.FrameEnd before Start. Each connect event then builds a connection
 * with a unique pending name, attaches the client and starts its incoming setup against this node.
 */
using System.Reflection;
using System.Threading;
using ArcEngine.ArcObjs;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Arx;
using log4net;

namespace ArcEngine.ArcIo.Arx
{
    /// <summary>
    /// Listener for the framed ARC6 transport, for node peers and client applications alike; the
    /// connect sends the login request and ArxProtocol handles the rest.
    /// </summary>
    public sealed class ArxServerIo
    {
        private static int _loginCnt;

        private readonly ObjectManager _om;
        internal readonly IIoServer IoServer;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ArxServerIo(ObjectManager om, IIoDeviceCfg ioDeviceCfg)
        {
            _om = om;

            IoServer = new ArxServer(ioDeviceCfg);
            IoServer.OnConnectEvent += ArxServerOnConnectEvent;
            IoServer.EofChar = ArxServer.FrameEnd;
            IoServer.Start();
            _log.Info("ARX server started: " + ioDeviceCfg.Description + " port " + ioDeviceCfg.Port);
        }

        private void ArxServerOnConnectEvent(IIoClient ioClient)
        {
            // The counter is static and incremented atomically, so names stay unique across
            // concurrent connects; port 7300 with count 3 gives "Pending7300_3".
            var count = Interlocked.Increment(ref _loginCnt);
            string sname = "Pending" + ioClient.IoCfg.Port + "_" + count;

            ArcConnect con = new ArcConnect(_om, sname) { Io = ioClient };

            con.CrLf = string.Empty;
            con.InitializeIncomingConnection(_om.ThisNode);
        }
    }
}

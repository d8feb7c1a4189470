using System.Reflection;
using System.Threading;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcInterfaces.Io;
using log4net;

namespace ArcEngine.ArcIo.Rf
{
    /// <summary>
    /// Packet-radio users through an AGW/BPQ packet engine. The engine registers ConnectAs, or
    /// the node call when that is empty; each AX.25 connection becomes a pending RF-user connect
    /// whose callsign the link supplies as its first line.
    /// </summary>
    public sealed class AgwBpqServerIo
    {
        private static int _loginCnt;

        private readonly ObjectManager _om;
        internal readonly IIoServer IoServer;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AgwBpqServerIo(ObjectManager om, IIoDeviceCfg ioDeviceCfg)
        {
            _om = om;

            var call = string.IsNullOrWhiteSpace(ioDeviceCfg.ConnectAs) ? om.ThisNode.Call : ioDeviceCfg.ConnectAs;
            IoServer = new AgwBpqServer(ioDeviceCfg, call);
            IoServer.OnConnectEvent += AgwBpqServerOnConnectEvent;
            IoServer.EofChar = "\r";
            IoServer.Start();
            _log.Info("AGW/BPQ server started: " + ioDeviceCfg.Description + " engine port " + ioDeviceCfg.Port);
        }

        private void AgwBpqServerOnConnectEvent(IIoClient ioClient)
        {
            var count = Interlocked.Increment(ref _loginCnt);
            string sname = "Pending" + ioClient.IoCfg.Port + "_" + count;

            ArcConnect con = new ArcConnect(_om, sname) { Io = ioClient, ConnectState = ConnectStateType.AgwBpqUser };

            con.CrLf = "\r";
            con.InitializeIncomingConnection(_om.ThisNode);
            var session = ioClient as AgwBpqSession;
            if (session != null) session.Deliver(session.RemoteCall);
        }
    }
}

/*
 * Starts a Telnet listener from the device settings and turns every accepted session into an
 * incoming ArcConnect on this node. Input lines end at "\n", while replies use "\r\n". The connect
 * is initialized in the telnet-user state under a temporary "Pending" name.
 */
using System.Reflection;
using System.Threading;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Telnet;
using log4net;

namespace ArcEngine.ArcIo.Telnet
{
    /// <summary>
    /// Telnet listener for users and loggers. Each accepted session becomes a pending telnet-user
    /// connect that logs in with its callsign.
    /// </summary>
    public sealed class TelnetServerIo
    {
        private static int _loginCnt;

        private readonly ObjectManager _om;
        internal readonly IIoServer IoServer;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public TelnetServerIo(ObjectManager om, IIoDeviceCfg ioDeviceCfg)
        {
            _om = om;

            IoServer = new TelnetServer(ioDeviceCfg);
            IoServer.OnConnectEvent += TelnetServerOnConnectEvent;
            IoServer.EofChar = "\n";
            IoServer.Start();
            _log.Info("Telnet server started: " + ioDeviceCfg.Description + " port " + ioDeviceCfg.Port);
        }

        private void TelnetServerOnConnectEvent(IIoClient ioClient)
        {
            // The counter is static and bumped atomically, so simultaneous accepts still get
            // distinct names; for example, the third login on port 7300 is named "Pending7300_3".
            var count = Interlocked.Increment(ref _loginCnt);
            string sname = "Pending" + ioClient.IoCfg.Port + "_" + count;

            ArcConnect con = new ArcConnect(_om, sname) { Io = ioClient, ConnectState = ConnectStateType.TelnetUser };

            con.CrLf = "\r\n";
            con.InitializeIncomingConnection(_om.ThisNode);
        }
    }
}

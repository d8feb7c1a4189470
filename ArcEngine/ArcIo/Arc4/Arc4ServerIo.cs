/*
 * Runs the Arc4 listening server and turns each accepted client into a pending ArcConnect. Each
 * connection then starts its incoming-connection handshake against this node. The constructor
 * wires the connect handler before it starts the server. Each connection gets a placeholder name
 * built from its port and a login counter that all instances share.
 */
using System.Reflection;

using log4net;

using ArcEngine.ArcObjs;

using ArcInterfaces.Io;



namespace ArcEngine.ArcIo.Arc4

{

    [System.Reflection.Obfuscation]

    public sealed class Arc4ServerIo

    {

        /// <summary>
        /// The counter is static, so numbering continues across every instance in the process and
        /// keeps the placeholder names distinct.
        /// </summary>
        private static int _loginCnt = 0;



        private readonly ObjectManager _om;

        internal readonly IIoServer IoServer;



        private static readonly ILog _log =

            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);



        public Arc4ServerIo(ObjectManager om, IIoDeviceCfg ioDeviceCfg)

        {

            _om = om;



            IoServer = new Arc4Server(ioDeviceCfg);

            // The handler is subscribed before Start so that a client connecting straight away is
            // still handled.
            IoServer.OnConnectEvent += Arc4ServerOnConnectEvent;

            IoServer.EofChar = string.Empty;

            IoServer.Start();

            _log.Info("Arc4 server started: " + ioDeviceCfg);

        }



        private void Arc4ServerOnConnectEvent(IIoClient ioClient)

        {



            _loginCnt++;

            // For example, the third login counted on port 7300 is named Pending7300_3.
            string sname = "Pending" + ioClient.IoCfg.Port + "_" + _loginCnt;



            ArcConnect con = new ArcConnect(_om, sname) { Io = ioClient, ConnectState = ArcInterfaces.ConnectStateType.PcxxNode };



            // Lines for this peer end with a bare newline.
            con.CrLf = "\n";

            con.InitializeIncomingConnection(_om.ThisNode);

        }



    }

}

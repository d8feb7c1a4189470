using System.Runtime.CompilerServices;
using System.Threading;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Tcp;

namespace ArcShared.ArcIo.Telnet
{
    /// <summary>
    /// Line-oriented TCP listener for telnet users and nodes: telnet command sequences are
    /// removed and any line end (CR, LF, CR LF, CR NUL) ends a line.
    /// </summary>
    public class TelnetServer : TcpServer
    {
        private readonly ConditionalWeakTable<TcpServerClient, TelnetFilter> _filters =
            new ConditionalWeakTable<TcpServerClient, TelnetFilter>();

        public TelnetServer(IIoDeviceCfg ioDeviceCfg) : base(ioDeviceCfg)
        {
            EofChar = "\n";
        }

        /// <summary>Sessions of all listeners whose received lines wait for a handler thread.</summary>
        public static long QueuedReceiveClients
        {
            get { return Interlocked.Read(ref TcpServer.ReceiveQueued); }
        }

        /// <summary>Handler threads of all listeners now delivering received lines.</summary>
        public static long ActiveReceiveCallbacks
        {
            get { return Interlocked.Read(ref TcpServer.ReceiveActive); }
        }

        /// <summary>Sessions closed since start for sending too much text without a line end.</summary>
        public static long InputOverflowDisconnects
        {
            get { return Interlocked.Read(ref TcpServer.OverflowDisconnects); }
        }

        protected override string Decode(TcpServerClient client, byte[] buffer, int count)
        {
            return _filters.GetValue(client, key => new TelnetFilter()).Filter(buffer, count);
        }
    }
}

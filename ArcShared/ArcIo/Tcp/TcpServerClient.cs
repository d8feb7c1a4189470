using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ArcInterfaces.Io;
using log4net;

namespace ArcShared.ArcIo.Tcp
{
    /// <summary>
    /// One session accepted by a TcpServer. Received text is framed by the server and handed to
    /// OnRxEvent in order, one read at a time; the next read is posted only after the messages of
    /// the previous one were handled.
    /// </summary>
    public class TcpServerClient : IIoClient, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly StringBuilder _pending = new StringBuilder();
        private readonly byte[] _buffer = new byte[8192];
        private int _closed;
        private volatile bool _inputAuthenticated;

        public TcpServerClient()
        {
            DxSpotRate = new double[60];
            ConnectDts = DateTime.UtcNow;
            LastSendDts = DateTime.UtcNow;
        }

        public event OnIoClientConnectEventHandler OnConnectEvent;
        public event OnIoClientDisconnectEventHandler OnDisconnectEvent;
        public event OnIoClientRxEventHandler OnRxEvent;

        /// <summary>The listener that accepted this session.</summary>
        public TcpServer HostTcpServer { get; private set; }

        public Socket Socket { get; private set; }

        public IIoDeviceCfg IoCfg { get; set; }

        /// <summary>Remote IP address as text.</summary>
        public string EndPoint { get; private set; }

        public int RemotePort { get; private set; }

        public DateTime ConnectDts { get; set; }

        public DateTime LastSendDts { get; set; }

        /// <summary>Accepted DX spots per minute slot; slot 59 is the current minute.</summary>
        public double[] DxSpotRate { get; set; }

        public int TenMinuteDxDupeCnt { get; set; }

        /// <summary>Callsign shown in this session's log lines once known.</summary>
        public string LogCallsign { get; set; }

        public bool IsConnected
        {
            get { return Socket != null && Volatile.Read(ref _closed) == 0; }
        }

        internal void Attach(TcpServer server, Socket socket)
        {
            HostTcpServer = server;
            Socket = socket;
            IoCfg = server.IoDeviceCfg;
            var remote = socket.RemoteEndPoint as IPEndPoint;
            if (remote != null)
            {
                EndPoint = (remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address).ToString();
                RemotePort = remote.Port;
            }
            ConnectDts = DateTime.UtcNow;
            LastSendDts = DateTime.UtcNow;
        }

        /// <summary>
        /// An accepted session is connected from the start, so there is nothing to open.
        /// </summary>
        public void Connect()
        {
        }

        public virtual bool Send(string msg)
        {
            if (!IsConnected) return false;
            LastSendDts = DateTime.UtcNow;
            var bytes = TcpServer.Wire.GetBytes(HostTcpServer.FrameSent(msg ?? string.Empty));
            return HostTcpServer.Send(Socket, bytes);
        }

        /// <summary>
        /// Sends a last message and closes the session; returns whether the message was sent.
        /// </summary>
        public bool DisconnectWithNotice(string msg)
        {
            var sent = Send(msg);
            Disconnect();
            return sent;
        }

        /// <summary>
        /// Raises the input limit from the pre-login size to the signed-in size.
        /// </summary>
        public void MarkInputAuthenticated()
        {
            _inputAuthenticated = true;
        }

        public void Disconnect()
        {
            if (Socket == null || Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { Socket.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }
            try { Socket.Close(); }
            catch (Exception) { }
            if (HostTcpServer != null) HostTcpServer.Remove(this);
            Log.Debug("Session closed: " + (LogCallsign ?? EndPoint));
            var handler = OnDisconnectEvent;
            if (handler != null) handler("Disconnected");
        }

        public void Dispose()
        {
            Disconnect();
        }

        internal void BeginReceive()
        {
            if (!IsConnected) return;
            try
            {
                Socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, ReceiveCallback, null);
            }
            catch (Exception)
            {
                Disconnect();
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            int count;
            try
            {
                count = Socket.EndReceive(ar);
            }
            catch (Exception)
            {
                Disconnect();
                return;
            }
            if (count <= 0)
            {
                Disconnect();
                return;
            }

            List<string> messages;
            try
            {
                _pending.Append(HostTcpServer.DecodeReceived(this, _buffer, count));
                messages = HostTcpServer.FrameReceived(this, _pending);
            }
            catch (Exception ex)
            {
                Log.Warn("Unreadable input from " + (LogCallsign ?? EndPoint) + ": " + ex.Message);
                Disconnect();
                return;
            }
            var limit = _inputAuthenticated ? TcpServer.AuthenticatedInputLimit : TcpServer.UnauthenticatedInputLimit;
            if (_pending.Length > limit)
            {
                Interlocked.Increment(ref TcpServer.OverflowDisconnects);
                Log.Warn("Input without end of line over " + limit + " characters from " + (LogCallsign ?? EndPoint) + "; disconnected.");
                Disconnect();
                return;
            }
            if (messages.Count == 0)
            {
                BeginReceive();
                return;
            }
            Interlocked.Increment(ref TcpServer.ReceiveQueued);
            ThreadPool.QueueUserWorkItem(state => Deliver(messages));
        }

        private void Deliver(List<string> messages)
        {
            Interlocked.Decrement(ref TcpServer.ReceiveQueued);
            Interlocked.Increment(ref TcpServer.ReceiveActive);
            try
            {
                foreach (var message in messages)
                {
                    if (!IsConnected) break;
                    var handler = OnRxEvent;
                    if (handler == null) continue;
                    try { handler(message); }
                    catch (Exception ex) { Log.Error("Receive handler failed for " + (LogCallsign ?? EndPoint), ex); }
                }
            }
            finally
            {
                Interlocked.Decrement(ref TcpServer.ReceiveActive);
            }
            BeginReceive();
        }
    }
}

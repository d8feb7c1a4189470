using System;
using System.Collections.Generic;
using System.Linq;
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
    /// Outgoing TCP link to IoCfg.IpAddress:IoCfg.Port. Received text is cut into messages at
    /// EofChar and handed to OnRxEvent. While IoCfg.Enabled is set, a failed or dropped link is
    /// tried again after ReconnectSeconds; Dispose ends the link for good.
    /// </summary>
    public class TcpClient : IIoClient, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected const int ReconnectSeconds = 30;
        private const int ConnectTimeoutMilliseconds = 15000;

        /// <summary>
        /// _gate guards _socket, _connecting, _disposed and _reconnect. Code that reads _socket
        /// outside the lock copies it to a local first.
        /// </summary>
        private readonly object _gate = new object();
        private readonly StringBuilder _pending = new StringBuilder();
        /// <summary>
        /// One buffer is enough, because the next BeginReceive starts only after the previous
        /// callback has used the data.
        /// </summary>
        private readonly byte[] _buffer = new byte[8192];
        private Socket _socket;
        private Timer _reconnect;
        private bool _connecting;
        private bool _disposed;

        public TcpClient(IIoDeviceCfg ioCfg)
        {
            IoCfg = ioCfg;
            EofChar = "\n";
            // There are 60 slots, one per minute.
            DxSpotRate = new double[60];
            ConnectDts = DateTime.MinValue;
            LastSendDts = DateTime.UtcNow;
        }

        public event OnIoClientConnectEventHandler OnConnectEvent;
        public event OnIoClientDisconnectEventHandler OnDisconnectEvent;
        public event OnIoClientRxEventHandler OnRxEvent;

        public IIoDeviceCfg IoCfg { get; set; }

        /// <summary>Text that ends one received message; empty hands over each read as it is.</summary>
        public string EofChar { get; set; }

        /// <summary>Remote IP address of the current or last link.</summary>
        public string EndPoint { get; private set; }

        public DateTime ConnectDts { get; set; }

        public DateTime LastSendDts { get; set; }

        /// <summary>Accepted DX spots per minute slot; slot 59 is the current minute.</summary>
        public double[] DxSpotRate { get; set; }

        public int TenMinuteDxDupeCnt { get; set; }

        public bool IsConnected
        {
            get
            {
                var socket = _socket;
                return socket != null && socket.Connected;
            }
        }

        /// <summary>
        /// Starts connecting in the background; does nothing while connected, connecting or
        /// disposed.
        /// </summary>
        public void Connect()
        {
            lock (_gate)
            {
                // _connecting is set under the lock, so a timer tick and a caller cannot both
                // start a worker.
                if (_disposed || _connecting || _socket != null) return;
                _connecting = true;
            }
            ThreadPool.QueueUserWorkItem(state => ConnectWorker());
        }

        public void Disconnect()
        {
            Close("Disconnected");
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                // The timer is disposed under the lock with _disposed already set, so
                // ScheduleReconnect cannot arm it again.
                if (_reconnect != null) _reconnect.Dispose();
                _reconnect = null;
            }
            Close("Disconnected");
        }

        public virtual bool Send(string msg)
        {
            // A concurrent Close may clear the field, so a snapshot is used.
            var socket = _socket;
            if (socket == null) return false;
            LastSendDts = DateTime.UtcNow;
            var bytes = TcpServer.Wire.GetBytes(FrameOutbound(msg ?? string.Empty));
            try
            {
                TcpServer.SendAll(socket, bytes);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Send to " + IoCfg.Description + " failed: " + ex.Message);
                // Only this socket is closed, so a send failing on an old link cannot tear down a
                // newer one.
                Close("Disconnected", socket);
                return false;
            }
        }

        /// <summary>
        /// Turns received bytes into text; the base reads them as Latin-1.
        /// </summary>
        protected virtual string Decode(byte[] buffer, int count)
        {
            return TcpServer.Wire.GetString(buffer, 0, count);
        }

        /// <summary>
        /// Cuts complete messages out of the pending text and removes them from it, as
        /// TcpServer.Frame does for incoming sessions.
        /// </summary>
        protected virtual List<string> Frame(StringBuilder pending)
        {
            return TcpServer.Frame(EofChar, pending);
        }

        /// <summary>
        /// Text added to every message sent; none in the base.
        /// </summary>
        protected virtual string FrameOutbound(string msg)
        {
            return msg;
        }

        /// <summary>
        /// Called on each new link before OnConnectEvent, with the link already usable for Send.
        /// </summary>
        protected virtual void OnLinkOpened()
        {
        }

        private void ConnectWorker()
        {
            Socket socket = null;
            try
            {
                var address = Resolve(IoCfg.IpAddress);
                socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                var ar = socket.BeginConnect(new IPEndPoint(address, IoCfg.Port), null, null);
                // BeginConnect has no timeout of its own, so the wait caps it at 15 seconds. On
                // timeout the catch closes the socket, which ends the pending connect.
                if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeoutMilliseconds))
                    throw new TimeoutException("no answer in " + ConnectTimeoutMilliseconds / 1000 + " seconds");
                socket.EndConnect(ar);
                socket.NoDelay = true;
                socket.SendTimeout = 10000;
                lock (_gate)
                {
                    _connecting = false;
                    // If Dispose ran during the connect, the new socket is dropped and no events
                    // are raised.
                    if (_disposed)
                    {
                        socket.Close();
                        return;
                    }
                    _socket = socket;
                    // Partial text left from the previous link is cleared, so it cannot prefix the
                    // first message of this one.
                    _pending.Length = 0;
                }
                EndPoint = address.ToString();
                ConnectDts = DateTime.UtcNow;
                LastSendDts = DateTime.UtcNow;
                Log.Info("Connected to " + IoCfg.Description + " at " + TcpConnectionAddress.Host(IoCfg.IpAddress, IoCfg.Port));
                // This runs before OnConnectEvent and before the first receive. No received
                // message is delivered until both have returned.
                OnLinkOpened();
                var handler = OnConnectEvent;
                if (handler != null) handler("Connected");
                BeginReceive(socket);
            }
            catch (Exception ex)
            {
                // A socket that never became current is closed here. A current one is left to
                // Close, which also raises OnDisconnectEvent and plans the next attempt.
                if (socket != null && !ReferenceEquals(socket, _socket))
                {
                    try { socket.Close(); }
                    catch (Exception) { }
                }
                var current = false;
                lock (_gate)
                {
                    _connecting = false;
                    // This is true only when the failure came after the socket was published, for
                    // example when a connect handler threw.
                    current = ReferenceEquals(socket, _socket) && socket != null;
                }
                Log.Warn("Connect to " + IoCfg.Description + " at " + TcpConnectionAddress.Host(IoCfg.IpAddress, IoCfg.Port) + " failed: " + ex.Message);
                if (current) Close("Disconnected", socket);
                else ScheduleReconnect();
            }
        }

        private void BeginReceive(Socket socket)
        {
            try
            {
                socket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, ReceiveCallback, socket);
            }
            catch (Exception)
            {
                Close("Disconnected", socket);
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            var socket = (Socket)ar.AsyncState;
            int count;
            try
            {
                count = socket.EndReceive(ar);
            }
            catch (Exception)
            {
                Close("Disconnected", socket);
                return;
            }
            // A read of zero bytes means the remote end closed the link.
            if (count <= 0)
            {
                Close("Disconnected", socket);
                return;
            }
            List<string> messages;
            try
            {
                _pending.Append(Decode(_buffer, count));
                messages = Frame(_pending);
            }
            catch (Exception ex)
            {
                Log.Warn("Unreadable input from " + IoCfg.Description + ": " + ex.Message);
                Close("Disconnected", socket);
                return;
            }
            // The limit is checked after framing, so only the unterminated remainder counts toward
            // it.
            if (_pending.Length > TcpServer.AuthenticatedInputLimit)
            {
                Log.Warn("Input without end of message over " + TcpServer.AuthenticatedInputLimit + " characters from " + IoCfg.Description + "; disconnected.");
                Close("Disconnected", socket);
                return;
            }
            foreach (var message in messages)
            {
                // A handler may have closed the link or a new link may have replaced it; the
                // remaining messages are then dropped.
                if (!ReferenceEquals(socket, _socket)) return;
                var handler = OnRxEvent;
                if (handler == null) continue;
                try { handler(message); }
                catch (Exception ex) { Log.Error("Receive handler failed for " + IoCfg.Description, ex); }
            }
            // The next read is started only for the current link, so a closed socket gets no more
            // reads.
            if (ReferenceEquals(socket, _socket)) BeginReceive(socket);
        }

        private void Close(string reason)
        {
            Close(reason, _socket);
        }

        /// <summary>
        /// Closes the given link if it is still the current one, raises OnDisconnectEvent once for
        /// it and plans the next attempt.
        /// </summary>
        private void Close(string reason, Socket socket)
        {
            if (socket == null) return;
            lock (_gate)
            {
                // Only the first Close for a given socket gets past here. Later calls, or calls
                // for an older socket, return, so OnDisconnectEvent fires once per link.
                if (!ReferenceEquals(socket, _socket)) return;
                _socket = null;
            }
            try { socket.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }
            try { socket.Close(); }
            catch (Exception) { }
            Log.Info("Disconnected from " + IoCfg.Description);
            var handler = OnDisconnectEvent;
            if (handler != null)
            {
                try { handler(reason); }
                catch (Exception ex) { Log.Error("Disconnect handler failed for " + IoCfg.Description, ex); }
            }
            ScheduleReconnect();
        }

        private void ScheduleReconnect()
        {
            lock (_gate)
            {
                if (_disposed || IoCfg == null || !IoCfg.Enabled) return;
                // One timer is reused, and Change re-arms it as a one-shot. Repeated calls push
                // the next try back instead of stacking attempts.
                if (_reconnect == null) _reconnect = new Timer(state => Connect(), null, Timeout.Infinite, Timeout.Infinite);
                _reconnect.Change(ReconnectSeconds * 1000, Timeout.Infinite);
            }
        }

        private static IPAddress Resolve(string host)
        {
            // Square brackets are stripped, so "[::1]" parses as an IPv6 address.
            host = (host ?? string.Empty).Trim().Trim('[', ']');
            IPAddress address;
            if (IPAddress.TryParse(host, out address)) return address;
            var addresses = Dns.GetHostAddresses(host);
            // IPv4 is preferred. An empty DNS answer throws here, which ConnectWorker treats as a
            // failed connect.
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
        }
    }
}

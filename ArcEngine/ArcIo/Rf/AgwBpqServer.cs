/*
 * Bridges a packet engine reached over TCP to per-user sessions. A background thread in Run
 * connects, registers NodeCall and reads frames in ReadFrames, and Handle turns them into
 * AgwBpqSession objects kept in _sessions. Sessions send through SendData and SendDisconnect,
 * which share the current socket with the reader. Any read or send failure closes that socket and
 * every session, then reconnects after RetrySeconds unless Stop was called.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Tcp;
using log4net;

namespace ArcEngine.ArcIo.Rf
{
    /// <summary>
    /// Packet-radio access through an AGW/BPQ packet engine. Although it serves incoming users,
    /// it opens a TCP connection to the engine at IpAddress:Port, registers the node call ('X'
    /// frame) and turns each AX.25 connection to that call ('C' frame) into an AgwBpqSession;
    /// 'D' frames carry the session text and 'd' frames end it. A lost engine link is opened
    /// again after RetrySeconds until Stop.
    /// </summary>
    public sealed class AgwBpqServer : IIoServer, IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Header layout used by SendFrame and ReadFrames: radio port at byte 0, frame kind at byte
        /// 4, PID at byte 6, calls at bytes 8 and 18 (10 bytes each), and the data length as a
        /// 32-bit integer at byte 28.
        /// </summary>
        private const int HeaderLength = 36;
        private const int RetrySeconds = 30;
        /// <summary>
        /// A larger or negative length is treated as a corrupt stream and drops the link rather
        /// than being allocated.
        /// </summary>
        private const int MaxFrameData = 65536;
        /// <summary>
        /// Outgoing text is cut into data frames of at most this many bytes; 600 bytes go as 256,
        /// 256 and 88.
        /// </summary>
        private const int MaxSendChunk = 256;

        /// <summary>
        /// Keyed by Key(port, call) without regard to case, so each remote call has at most one
        /// session per radio port.
        /// </summary>
        private readonly ConcurrentDictionary<string, AgwBpqSession> _sessions =
            new ConcurrentDictionary<string, AgwBpqSession>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by Stop to cut short the retry wait in Run.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _reader;
        private Socket _socket;
        private volatile bool _stopped;

        public AgwBpqServer(IIoDeviceCfg ioDeviceCfg, string nodeCall)
        {
            IoDeviceCfg = ioDeviceCfg;
            NodeCall = (nodeCall ?? string.Empty).Trim().ToUpperInvariant();
            EofChar = "\r";
        }

        public event OnIoServerConnectEventHandler OnConnectEvent;

        public IIoDeviceCfg IoDeviceCfg { get; set; }

        /// <summary>Line end for session text; CR or LF both end a received line.</summary>
        public string EofChar { get; set; }

        /// <summary>Call registered with the engine; users connect to it.</summary>
        public string NodeCall { get; private set; }

        /// <summary>Remote address of the engine link, used as each session's end point.</summary>
        internal string EngineAddress { get; private set; }

        public bool IsConnected
        {
            get
            {
                // Read once, since CloseEngine may null the field from another thread.
                var socket = _socket;
                return socket != null && socket.Connected;
            }
        }

        public void Start()
        {
            // Only the first call starts the reader thread; later calls return here.
            if (_reader != null) return;
            _stopped = false;
            _stop.Reset();
            _reader = new Thread(Run) { IsBackground = true, Name = "AGW/BPQ " + IoDeviceCfg.Port };
            _reader.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _stop.Set();
            // Closing the socket also makes the reader's blocking Receive throw, which ends
            // ReadFrames.
            CloseEngine();
            // ToArray takes a snapshot, since sessions may leave the dictionary while the loop
            // runs.
            foreach (var session in _sessions.Values.ToArray()) session.Disconnect();
        }

        public void Dispose()
        {
            Stop();
        }

        internal bool SendData(AgwBpqSession session, string text)
        {
            // Code page 28591 is single-byte, so each character becomes exactly one byte before
            // chunking.
            var bytes = Encoding.GetEncoding(28591).GetBytes(text);
            for (var offset = 0; offset < bytes.Length; offset += MaxSendChunk)
            {
                var count = Math.Min(MaxSendChunk, bytes.Length - offset);
                var chunk = new byte[count];
                Buffer.BlockCopy(bytes, offset, chunk, 0, count);
                // Sending stops at the first failed frame; chunks already sent stay sent.
                if (!SendFrame(session.RadioPort, 'D', 0xF0, NodeCall, session.RemoteCall, chunk)) return false;
            }
            return true;
        }

        internal void SendDisconnect(AgwBpqSession session)
        {
            SendFrame(session.RadioPort, 'd', 0, NodeCall, session.RemoteCall, new byte[0]);
        }

        internal void Remove(AgwBpqSession session)
        {
            AgwBpqSession current;
            var key = Key(session.RadioPort, session.RemoteCall);
            // The entry is removed only if it is this very session, so a stale session can't evict
            // a newer one that a repeated connect put under the same key.
            if (_sessions.TryGetValue(key, out current) && ReferenceEquals(current, session))
                _sessions.TryRemove(key, out current);
        }

        private static string Key(int port, string call)
        {
            return port + "|" + call;
        }

        private void Run()
        {
            while (!_stopped)
            {
                try
                {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(Resolve(IoDeviceCfg.IpAddress), IoDeviceCfg.Port);
                    socket.NoDelay = true;
                    _socket = socket;
                    EngineAddress = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
                    if (_stopped) break;
                    _log.Info("AGW/BPQ engine " + IoDeviceCfg.IpAddress + ":" + IoDeviceCfg.Port + " connected; registering " + NodeCall);
                    // The registration frame carries the node call as sender, no receiver and no
                    // data; the engine's 'X' reply is checked in Handle.
                    SendFrame(0, 'X', 0, NodeCall, string.Empty, new byte[0]);
                    ReadFrames(socket);
                }
                catch (Exception ex)
                {
                    if (!_stopped)
                        _log.Warn("AGW/BPQ engine " + IoDeviceCfg.IpAddress + ":" + IoDeviceCfg.Port + ": " + ex.Message);
                }
                CloseEngine();
                // Sessions can't outlive the engine link that carries them.
                foreach (var session in _sessions.Values.ToArray()) session.Closed();
                // WaitOne returns true only when Stop sets _stop, which ends the loop; otherwise
                // the loop reconnects after the timeout.
                if (_stop.WaitOne(RetrySeconds * 1000)) break;
            }
        }

        private void ReadFrames(Socket socket)
        {
            var header = new byte[HeaderLength];
            while (!_stopped)
            {
                ReadExactly(socket, header, HeaderLength);
                // The length is read in machine byte order, the same order SendFrame writes it in.
                var length = BitConverter.ToInt32(header, 28);
                if (length < 0 || length > MaxFrameData) throw new InvalidDataException("frame length " + length);
                var data = new byte[length];
                ReadExactly(socket, data, length);
                Handle(header[0], (char)header[4], CallField(header, 8), CallField(header, 18), data);
            }
        }

        private void Handle(int port, char kind, string from, string to, byte[] data)
        {
            switch (kind)
            {
                case 'X':
                    // A first data byte of 1 means the call was registered.
                    if (data.Length > 0 && data[0] == 1) _log.Info("AGW/BPQ registered " + NodeCall);
                    else _log.Error("AGW/BPQ engine refused to register " + NodeCall);
                    break;
                case 'C':
                {
                    // The user's call may arrive in either field; whichever one isn't NodeCall is
                    // taken as the remote call.
                    var remote = string.Equals(from, NodeCall, StringComparison.OrdinalIgnoreCase) ? to : from;
                    if (string.IsNullOrEmpty(remote)) break;
                    var session = new AgwBpqSession(this, port, remote.ToUpperInvariant());
                    AgwBpqSession previous;
                    // A repeated connect from the same call on the same port replaces the old
                    // session, which is closed first.
                    if (_sessions.TryRemove(Key(port, session.RemoteCall), out previous)) previous.Closed();
                    _sessions[Key(port, session.RemoteCall)] = session;
                    _log.Info("AGW/BPQ connect from " + session.RemoteCall + " on radio port " + (port + 1));
                    // The handler is copied to a local so an unsubscribe between the null check
                    // and the call can't make it fail.
                    var handler = OnConnectEvent;
                    try
                    {
                        if (handler != null) handler(session);
                    }
                    catch (Exception ex)
                    {
                        // A failing handler ends just this session, not the engine link.
                        _log.Error("AGW/BPQ session setup failed for " + session.RemoteCall, ex);
                        session.Disconnect();
                    }
                    break;
                }
                case 'D':
                {
                    AgwBpqSession session;
                    if (_sessions.TryGetValue(Key(port, from), out session)) session.Received(data);
                    break;
                }
                case 'd':
                {
                    AgwBpqSession session;
                    var remote = string.Equals(from, NodeCall, StringComparison.OrdinalIgnoreCase) ? to : from;
                    if (_sessions.TryRemove(Key(port, remote), out session)) session.Closed();
                    break;
                }
            }
        }

        private bool SendFrame(int port, char kind, int pid, string from, string to, byte[] data)
        {
            var socket = _socket;
            // With no engine link, nothing is sent and the caller sees false.
            if (socket == null) return false;
            var frame = new byte[HeaderLength + data.Length];
            frame[0] = (byte)port;
            frame[4] = (byte)kind;
            frame[6] = (byte)pid;
            WriteCall(frame, 8, from);
            WriteCall(frame, 18, to);
            BitConverter.GetBytes(data.Length).CopyTo(frame, 28);
            Buffer.BlockCopy(data, 0, frame, HeaderLength, data.Length);
            try
            {
                TcpServer.SendAll(socket, frame);
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("AGW/BPQ send failed: " + ex.Message);
                // Closing here wakes the reader, so Run closes all sessions and reconnects.
                CloseEngine();
                return false;
            }
        }

        private void CloseEngine()
        {
            // The exchange lets exactly one of the reader, a sender or Stop close a given socket;
            // later callers see null.
            var socket = Interlocked.Exchange(ref _socket, null);
            if (socket == null) return;
            try { socket.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }
            try { socket.Close(); }
            catch (Exception) { }
        }

        private static void ReadExactly(Socket socket, byte[] buffer, int count)
        {
            var offset = 0;
            while (offset < count)
            {
                // Receive may return fewer bytes than asked, hence the loop; a return of 0 means
                // the engine closed the link.
                var read = socket.Receive(buffer, offset, count - offset, SocketFlags.None);
                if (read <= 0) throw new IOException("engine closed the link");
                offset += read;
            }
        }

        /// <summary>
        /// Reads up to 10 bytes, stops at the first zero byte and trims spaces.
        /// </summary>
        private static string CallField(byte[] header, int offset)
        {
            var end = offset;
            while (end < offset + 10 && header[end] != 0) end++;
            return Encoding.ASCII.GetString(header, offset, end - offset).Trim();
        }

        private static void WriteCall(byte[] frame, int offset, string call)
        {
            var bytes = Encoding.ASCII.GetBytes(call ?? string.Empty);
            // At most 9 bytes are copied, so the tenth stays zero as the terminator; longer calls
            // are cut.
            Buffer.BlockCopy(bytes, 0, frame, offset, Math.Min(9, bytes.Length));
        }

        private static IPAddress Resolve(string host)
        {
            host = (host ?? string.Empty).Trim();
            if (host.Length == 0) return IPAddress.Loopback;
            IPAddress address;
            if (IPAddress.TryParse(host, out address)) return address;
            // Takes the first IPv4 address; if there is none, First throws, and Run logs it and
            // retries.
            return Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}

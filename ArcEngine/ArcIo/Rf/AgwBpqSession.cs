using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using ArcInterfaces.Io;
using log4net;

namespace ArcEngine.ArcIo.Rf
{
    /// <summary>
    /// One AX.25 connection carried by an AgwBpqServer. Received text is cut into lines at CR or
    /// LF; sent text has its line ends turned into CR, as packet terminals expect.
    /// </summary>
    public sealed class AgwBpqSession : IIoClient
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly AgwBpqServer _server;
        private readonly StringBuilder _pending = new StringBuilder();
        private int _closed;

        internal AgwBpqSession(AgwBpqServer server, int radioPort, string remoteCall)
        {
            _server = server;
            RadioPort = radioPort;
            RemoteCall = remoteCall;
            IoCfg = server.IoDeviceCfg;
            EndPoint = server.EngineAddress;
            DxSpotRate = new double[60];
            ConnectDts = DateTime.UtcNow;
            LastSendDts = DateTime.UtcNow;
        }

        public event OnIoClientConnectEventHandler OnConnectEvent;
        public event OnIoClientDisconnectEventHandler OnDisconnectEvent;
        public event OnIoClientRxEventHandler OnRxEvent;

        /// <summary>Radio port of the packet engine, counted from 0.</summary>
        public int RadioPort { get; private set; }

        /// <summary>Call of the connected station, as the AX.25 link gives it.</summary>
        public string RemoteCall { get; private set; }

        public IIoDeviceCfg IoCfg { get; set; }

        /// <summary>Address of the packet engine that carries the session.</summary>
        public string EndPoint { get; private set; }

        public bool IsConnected
        {
            get { return Volatile.Read(ref _closed) == 0 && _server.IsConnected; }
        }

        public DateTime ConnectDts { get; set; }

        public DateTime LastSendDts { get; set; }

        public double[] DxSpotRate { get; private set; }

        public int TenMinuteDxDupeCnt { get; set; }

        /// <summary>
        /// The AX.25 connection is opened by the far station, so there is nothing to open.
        /// </summary>
        public void Connect()
        {
        }

        public bool Send(string msg)
        {
            if (!IsConnected) return false;
            LastSendDts = DateTime.UtcNow;
            var text = (msg ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r');
            if (text.Length == 0) return true;
            return _server.SendData(this, text);
        }

        public void Disconnect()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _server.SendDisconnect(this);
            _server.Remove(this);
            RaiseDisconnect();
        }

        /// <summary>
        /// Hands a line to the connect as if the station had typed it; the packet link supplies
        /// the callsign this way.
        /// </summary>
        internal void Deliver(string line)
        {
            var handler = OnRxEvent;
            if (handler == null || !IsConnected) return;
            try { handler(line); }
            catch (Exception ex) { _log.Error("AGW/BPQ receive handler failed for " + RemoteCall, ex); }
        }

        internal void Received(byte[] data)
        {
            _pending.Append(Encoding.GetEncoding(28591).GetString(data));
            var lines = new List<string>();
            var text = _pending.ToString();
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '\r' && text[i] != '\n') continue;
                if (i > start) lines.Add(text.Substring(start, i - start));
                start = i + 1;
            }
            _pending.Remove(0, start);
            if (_pending.Length > 4096)
            {
                _log.Warn("AGW/BPQ input without end of line over 4096 characters from " + RemoteCall + "; disconnected.");
                Disconnect();
                return;
            }
            foreach (var line in lines) Deliver(line);
        }

        /// <summary>
        /// The engine ended the connection, or the engine link itself was lost.
        /// </summary>
        internal void Closed()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _server.Remove(this);
            RaiseDisconnect();
        }

        private void RaiseDisconnect()
        {
            _log.Info("AGW/BPQ disconnect " + RemoteCall);
            ConnectDts = DateTime.MinValue;
            var handler = OnDisconnectEvent;
            if (handler == null) return;
            try { handler("Disconnected"); }
            catch (Exception ex) { _log.Error("AGW/BPQ disconnect handler failed for " + RemoteCall, ex); }
        }
    }
}

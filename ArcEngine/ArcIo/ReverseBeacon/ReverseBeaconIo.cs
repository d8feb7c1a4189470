/*
 * Connect starts a timer whose first tick is immediate and which then ticks every PollSeconds;
 * each tick runs Poll. Poll downloads Address() and raises OnRxEvent with the reply. Send stores
 * the last spot id, which Address appends as an "s" query parameter. Disconnect disposes the
 * timer, and IsConnected is simply whether a timer exists. _gate guards the timer, and _polling
 * keeps ticks from overlapping.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using ArcInterfaces.Io;
using log4net;

namespace ArcEngine.ArcIo.ReverseBeacon
{
    /// <summary>
    /// Legacy reverse-beacon web feed. While connected it asks the feed address every
    /// PollSeconds for spots newer than the last id it was sent and hands each reply to
    /// OnRxEvent. The address is IoCfg.IpAddress when it is a full http(s) URL, otherwise
    /// http://IpAddress:Port/.
    /// </summary>
    public sealed class ReverseBeaconIo : IIoClient, IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int PollSeconds = 20;

        private readonly object _gate = new object();
        private Timer _timer;
        /// <summary>
        /// 0 while idle, 1 while a Poll runs; only changed through Interlocked.Exchange.
        /// </summary>
        private int _polling;
        /// <summary>
        /// While empty, requests carry no "s" parameter.
        /// </summary>
        private string _lastSpotId = string.Empty;

        public ReverseBeaconIo()
        {
            DxSpotRate = new double[60];
            ConnectDts = DateTime.MinValue;
            LastSendDts = DateTime.UtcNow;
        }

        public event OnIoClientConnectEventHandler OnConnectEvent;
        public event OnIoClientDisconnectEventHandler OnDisconnectEvent;
        public event OnIoClientRxEventHandler OnRxEvent;

        public IIoDeviceCfg IoCfg { get; set; }

        public string EndPoint
        {
            get { return IoCfg == null ? null : IoCfg.IpAddress; }
        }

        public bool IsConnected
        {
            // Read under _gate so it agrees with Connect and Disconnect on other threads.
            get { lock (_gate) return _timer != null; }
        }

        public DateTime ConnectDts { get; set; }

        public DateTime LastSendDts { get; set; }

        public double[] DxSpotRate { get; private set; }

        public int TenMinuteDxDupeCnt { get; set; }

        public void Connect()
        {
            lock (_gate)
            {
                // A second Connect creates no second timer and raises no event.
                if (_timer != null) return;
                _timer = new Timer(state => Poll(), null, 0, PollSeconds * 1000);
            }
            ConnectDts = DateTime.UtcNow;
            // The connect event is raised after _gate is released.
            var handler = OnConnectEvent;
            if (handler != null) handler("Connected");
        }

        /// <summary>
        /// Takes the id of the last spot handled; the next request asks for newer spots. Empty
        /// text keeps the id already held.
        /// </summary>
        public bool Send(string msg)
        {
            LastSendDts = DateTime.UtcNow;
            // Whitespace-only text is ignored; other text is trimmed.
            if (!string.IsNullOrWhiteSpace(msg)) _lastSpotId = msg.Trim();
            // Reports only whether polling is active; nothing goes over the network here.
            return IsConnected;
        }

        public void Disconnect()
        {
            lock (_gate)
            {
                if (_timer == null) return;
                // Stops future ticks; a Poll already downloading finishes, and its reply is
                // dropped by the IsConnected check.
                _timer.Dispose();
                _timer = null;
            }
            ConnectDts = DateTime.MinValue;
            var handler = OnDisconnectEvent;
            if (handler != null) handler("Disconnected");
        }

        public void Dispose()
        {
            Disconnect();
        }

        private string Address()
        {
            var host = (IoCfg.IpAddress ?? string.Empty).Trim();
            var url = host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? host
                : "http://" + host + ":" + IoCfg.Port + "/";
            if (_lastSpotId.Length == 0) return url;
            return url + (url.Contains("?") ? "&" : "?") + "s=" + Uri.EscapeDataString(_lastSpotId);
        }

        private void Poll()
        {
            // A slow reply is not overlapped by the next tick.
            if (Interlocked.Exchange(ref _polling, 1) != 0) return;
            try
            {
                string reply;
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    reply = client.DownloadString(Address());
                // A reply that arrives after Disconnect is not passed on.
                if (!IsConnected || string.IsNullOrWhiteSpace(reply)) return;
                var handler = OnRxEvent;
                if (handler != null) handler(reply);
            }
            catch (Exception e)
            {
                // A network or handler error only logs; the next tick tries again.
                _log.Warn("Reverse beacon web feed " + (IoCfg == null ? "" : IoCfg.Description) + ": " + e.Message);
            }
            finally
            {
                // Cleared in finally so a failed poll doesn't block every later tick.
                Interlocked.Exchange(ref _polling, 0);
            }
        }
    }
}

using System;
using ArcInterfaces.Io;

namespace ArcEngine.ArcObjs.Log
{
    /// <summary>
    /// One connection event for the Log table (Dts, Call, Event, IoDevice, IpAddress), as SHOW/LOG
    /// reads it back. The device is the connection's configured description.
    /// </summary>
    public sealed class LogEntry
    {
        public DateTime Dts { get; set; }

        public string Call { get; set; }

        public string Event { get; set; }

        public string IoDevice { get; set; }

        public string IpAddress { get; set; }

        public LogEntry()
        {
            Dts = DateTime.UtcNow;
            Call = string.Empty;
            Event = string.Empty;
            IoDevice = string.Empty;
            IpAddress = string.Empty;
        }

        internal LogEntry(IIoClient io, string call, string evt) : this()
        {
            Call = call ?? string.Empty;
            Event = evt ?? string.Empty;
            if (io != null)
            {
                IoDevice = io.IoCfg == null ? string.Empty : io.IoCfg.Description ?? string.Empty;
                IpAddress = io.EndPoint ?? string.Empty;
            }
        }

        /// <summary>
        /// For outgoing links before a callsign is known: the configured peer stands in for it.
        /// </summary>
        internal LogEntry(IIoClient io, string evt)
            : this(io, io == null || io.IoCfg == null ? string.Empty : io.IoCfg.ConnectTo, evt)
        {
        }
    }
}

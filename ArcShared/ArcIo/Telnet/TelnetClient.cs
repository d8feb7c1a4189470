using System;
using System.Collections.Generic;
using System.Text;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Tcp;

namespace ArcShared.ArcIo.Telnet
{
    /// <summary>
    /// Outgoing line-oriented telnet link (spot feeds, node logins). Telnet command sequences are
    /// removed and any line end ends a line. A prompt the far end leaves without a line end, such
    /// as "login: " or "Please enter your call: ", is handed over on its own so the login can
    /// answer it.
    /// </summary>
    public class TelnetClient : TcpClient
    {
        private TelnetFilter _filter = new TelnetFilter();

        public TelnetClient(IIoDeviceCfg ioCfg) : base(ioCfg)
        {
            EofChar = "\n";
        }

        protected override void OnLinkOpened()
        {
            _filter = new TelnetFilter();
        }

        protected override string Decode(byte[] buffer, int count)
        {
            return _filter.Filter(buffer, count);
        }

        protected override List<string> Frame(StringBuilder pending)
        {
            var messages = base.Frame(pending);
            if (pending.Length > 0 && pending.Length <= 256)
            {
                var rest = pending.ToString();
                var trimmed = rest.TrimEnd();
                if ((trimmed.EndsWith(":", StringComparison.Ordinal) || trimmed.EndsWith(">", StringComparison.Ordinal))
                    && !trimmed.StartsWith("DX de", StringComparison.OrdinalIgnoreCase))
                {
                    messages.Add(rest);
                    pending.Length = 0;
                }
            }
            return messages;
        }
    }
}

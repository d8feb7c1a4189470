using System;
using System.Collections.Generic;
using System.Text;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Tcp;

namespace ArcEngine.ArcIo.Arc4
{
    /// <summary>
    /// Outgoing legacy ARC4 node link. Handshake frames ("AR1^"/"AR2^" with length 0) go out as
    /// they are; any other text is sent as one AR1 frame encoded with the peer's call.
    /// </summary>
    public sealed class Arc4Client : TcpClient
    {
        public Arc4Client(IIoDeviceCfg ioCfg) : base(ioCfg)
        {
            EofChar = string.Empty;
        }

        public override bool Send(string msg)
        {
            if (msg == null) return false;
            if ((msg.StartsWith("AR1^", StringComparison.Ordinal) || msg.StartsWith("AR2^", StringComparison.Ordinal))
                && msg.EndsWith("^0^", StringComparison.Ordinal))
                return base.Send(msg);
            var encoded = V4NodeParser.GetInstance.EncodeOutbound(IoCfg.ConnectTo, msg);
            if (encoded == null) return false;
            return base.Send("AR1^" + IoCfg.ConnectTo + "^" + IoCfg.ConnectAs + "^" + encoded.Length + "^" + encoded);
        }

        protected override List<string> Frame(StringBuilder pending)
        {
            var messages = new List<string>();
            foreach (var frame in Arc4Frames.Read(pending)) messages.AddRange(frame.Lines);
            return messages;
        }
    }
}

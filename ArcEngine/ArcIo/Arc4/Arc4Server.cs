using System.Collections.Generic;
using System.Text;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Tcp;

namespace ArcEngine.ArcIo.Arc4
{
    /// <summary>
    /// Listener for legacy ARC4 node links. Input is read as ARC4 frames; the first frame names
    /// the peer, which becomes both the session's encoding key and its login line.
    /// </summary>
    public sealed class Arc4Server : TcpServer
    {
        public Arc4Server(IIoDeviceCfg ioDeviceCfg) : base(ioDeviceCfg)
        {
            EofChar = string.Empty;
        }

        protected override TcpServerClient CreateClient()
        {
            return new Arc4ServerClient();
        }

        protected override List<string> Frame(TcpServerClient client, StringBuilder pending)
        {
            var session = (Arc4ServerClient)client;
            var messages = new List<string>();
            foreach (var frame in Arc4Frames.Read(pending))
            {
                if (session.ToCall == null)
                {
                    if (string.IsNullOrEmpty(frame.From)) continue;
                    session.ToCall = frame.From;
                    messages.Add(frame.From);
                }
                messages.AddRange(frame.Lines);
            }
            return messages;
        }
    }
}

using ArcInterfaces.Io;
using ArcShared.ArcIo.Tcp;

namespace ArcShared.ArcIo.Arx
{
    /// <summary>
    /// Listener for the framed ARC6 (ARX) transport: every message, XML or PC line, is one frame
    /// closed by FrameEnd, in both directions.
    /// </summary>
    public sealed class ArxServer : TcpServer
    {
        /// <summary>Closes each ARX frame; it can't occur in XML or PC text.</summary>
        public const string FrameEnd = "\0";

        public ArxServer(IIoDeviceCfg ioDeviceCfg) : base(ioDeviceCfg)
        {
            EofChar = FrameEnd;
        }

        protected override TcpServerClient CreateClient()
        {
            return new ArxServerClient();
        }

        protected override string FrameOutbound(string msg)
        {
            return msg + FrameEnd;
        }
    }
}

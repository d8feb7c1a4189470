using ArcInterfaces.Io;
using ArcShared.ArcIo.Arx;
using ArcShared.ArcIo.Tcp;

namespace ArcEngine.ArcIo.Arx
{
    /// <summary>
    /// Outgoing link over the framed ARC6 transport: each message sent and received is one
    /// frame closed by ArxServer.FrameEnd.
    /// </summary>
    public sealed class ArxClient : TcpClient
    {
        public ArxClient(IIoDeviceCfg ioCfg) : base(ioCfg)
        {
            EofChar = ArxServer.FrameEnd;
        }

        protected override string FrameOutbound(string msg)
        {
            return msg + ArxServer.FrameEnd;
        }
    }
}

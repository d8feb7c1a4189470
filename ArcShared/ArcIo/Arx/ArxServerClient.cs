using ArcShared.ArcIo.Tcp;

namespace ArcShared.ArcIo.Arx
{
    /// <summary>
    /// A session accepted by an ArxServer; its own type lets the network map tell incoming ARX
    /// links from other TCP sessions.
    /// </summary>
    public sealed class ArxServerClient : TcpServerClient
    {
    }
}

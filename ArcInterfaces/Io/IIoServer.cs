/*
 * Server-side I/O contract: callers set IoDeviceCfg and EofChar, call Start and Stop, and receive
 * each new IIoClient through OnConnectEvent, while IsConnected is read-only. The other delegates
 * all take a single string.
 */
namespace ArcInterfaces.Io {
  public delegate void OnIoServerConnectEventHandler( IIoClient obj );
  public delegate void OnIoServerDisconnectEventHandler( string msg );
  public delegate void OnIoServerRxEventHandler( string msg );

  public interface IIoServer {
    event OnIoServerConnectEventHandler OnConnectEvent;
    IIoDeviceCfg IoDeviceCfg { get; set; }

    void Start();

    void Stop();

    string EofChar { get; set; }

    bool IsConnected { get; }
  }

  public delegate void OnIoClientConnectEventHandler( string msg );
  public delegate void OnIoClientDisconnectEventHandler( string msg );
  public delegate void OnIoClientRxEventHandler( string msg );
}

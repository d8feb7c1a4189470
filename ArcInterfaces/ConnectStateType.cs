/*
 * Nine connection-state kinds pinned to values 0 to 8; zero is ArxNode.
 */
namespace ArcInterfaces
{
  public enum ConnectStateType 
  {
    ArxNode = 0,
    ArxClient = 1, 
    TelnetUser = 2,
    AgwBpqUser = 3,
    PcxxNode = 4, 
    PcxxUser = 5,
    Pc92Node = 6,
    Pc92User = 7,
    RcvOnly = 8
  }
}

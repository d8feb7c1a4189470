/*
 * Seven incoming listener protocols, converted through ServerProtocolTypeConverter by the
 * TypeConverter attribute.
 */
using System.ComponentModel;

namespace ArcInterfaces.Io
{
  [TypeConverter(typeof(ServerProtocolTypeConverter))]
  public enum ServerIoType
  {
    Telnet,
    ArxNode,
    ArxClient,
    PCxx,
    AgwBpqTcp,
    Arc4Active,
    Arc4Passive
  }
}

/*
 * Eight outgoing protocols; conversions go through ClientProtocolTypeConverter by the
 * TypeConverter attribute.
 */
using System.ComponentModel;

namespace ArcInterfaces.Io {
  [TypeConverter(typeof(ClientProtocolTypeConverter))]
  public enum ClientIoType { 
    Ar6Node,
    Arc4Active,
    Arc4Passive,
    PCxx,
    Telnet,
    TelnetExtComment,
    ReverseBeaconWeb,
    Mirc
  }
}

/*
 * Maps each protocol enum value to a fixed paragraph of guidance text, with one method for
 * outgoing client links and one for incoming listeners. Both are stateless switches over the enum,
 * so they can be called in any order and from any thread. Every declared member of ClientIoType
 * and ServerIoType has its own case; the default branches are reached only by integer values cast
 * to the enum that match no member.
 */
namespace ArcInterfaces.Io {
  public static class ProtocolSelectionHelp {
    /// <summary>
    /// A ClientIoType member added later without a case here silently falls to the generic default
    /// text, so each new member needs its own case.
    /// </summary>
    public static string ForClient(ClientIoType type) {
      switch (type) {
        case ClientIoType.PCxx:
          return "Use this for outgoing DXSpider and CC-Cluster peer links. Connect to the remote node's peer port. PC9x is negotiated when the peer supports it; otherwise the connection uses PCxx. This is a node-to-node link, with node/user topology exchange.";
        case ClientIoType.Ar6Node:
          return "Connect to another ARC6 node using its ARC6 node listener port. ARC6.6+ peers negotiate PC9X when both support it and the relevant protocol settings are enabled; otherwise the link uses ARX. The ARC6 framed transport is retained. For DXSpider or CC-Cluster, select PCxx/PC9x instead.";
        case ClientIoType.Arc4Active:
          return "Legacy ARC4 node connection using the active mode. Keep this for older ARC4 peers that require it. Use PCxx/PC9x for DXSpider and CC-Cluster.";
        case ClientIoType.Arc4Passive:
          return "Legacy ARC4 node connection using the passive mode. Keep this for older ARC4 peers that require it. Use PCxx/PC9x for DXSpider and CC-Cluster.";
        // The two Telnet variants describe receive-only feeds whose spots stay local, which sets
        // them apart from the peer-link protocols above.
        case ClientIoType.Telnet:
          return "Receive-only spot feed, not a node-to-node peer link. Log in to a remote user port using the configured callsign and optional password to receive DX spots for local users only. Imported spots are never forwarded to cluster peers, and local spots are not sent back to this feed. Use distinct connection names and remote user accounts for separate upstream filters. Configure RBN endpoints in RBN Feeds; use PCxx/PC9x or ARC6 Node for peer links.";
        case ClientIoType.TelnetExtComment:
          return "Receive-only RBN/skimmer transport with extended spot comments. Configure supported feed endpoints and roles in RBN Feeds. RBN/skimmer spots are delivered to local users and must never be forwarded to cluster peers.";
        // This member stays in the enum and keeps help text because saved entries may still use
        // it, while the text marks it unavailable for new selections.
        case ClientIoType.ReverseBeaconWeb:
          return "Historical WELVONEX-only web polling backend. Existing saved entries are retained, but this is unavailable for new protocol selections. Configure current RBN ingestion in RBN Feeds.";
        case ClientIoType.Mirc:
          return "Connect to an IRC server/channel through the existing IRC integration. Remote Node or Destination identifies the channel. This is separate from a cluster-peer protocol.";
        // Declared client members run 0 to 7, so for example (ClientIoType)8 returns this prompt.
        default:
          return "Select a supported outgoing connection protocol.";
      }
    }

    /// <summary>
    /// Cases here appear in a different order from ServerIoType's declaration; that has no effect,
    /// since each case matches a single named member.
    /// </summary>
    public static string ForServer(ServerIoType type) {
      switch (type) {
        case ServerIoType.PCxx:
          return "Use this listener for incoming DXSpider and CC-Cluster peer links. Give the remote sysop this listener's port. PC9x is negotiated when the peer supports it; otherwise the link uses PCxx. User/logger logins belong on Telnet Users. User welcome messages do not apply to this protocol.";
        case ServerIoType.Telnet:
          return "User/logger access, not a node-to-node peer link. Accept ordinary user and logging-application Telnet logins. This listener uses the pre-login welcome, post-login welcome, login-error and logout messages, plus new-user filter defaults. Use PCxx/PC9x for DXSpider and CC-Cluster node-to-node links.";
        case ServerIoType.ArxNode:
          return "Accept framed connections from other ARC6 nodes. ARC6.6+ peers negotiate PC9X when both support it and the relevant protocol settings are enabled; otherwise the link uses ARX. The ARC6 framed transport is retained. The outgoing ARC6 peer selects ARC6 Node. Use PCxx/PC9x for incoming DXSpider and CC-Cluster peers. User welcome messages do not apply to this protocol.";
        case ServerIoType.ArxClient:
          return "Accept framed ARC6 client-application connections. This is separate from the ordinary Telnet Users listener and from DXSpider/CC-Cluster peer links. User welcome messages do not apply to this protocol.";
        // Although grouped with listeners, this text states that the adapter opens its own TCP
        // connection to the packet engine.
        case ServerIoType.AgwBpqTcp:
          return "Packet-radio integration with an AGW/BPQ packet engine. Although configured in this list, the adapter opens a TCP connection to the packet engine; it is not a DXSpider/CC-Cluster peer listener. Radio users use only the post-login welcome and logout messages; the packet connection supplies their callsign.";
        case ServerIoType.Arc4Active:
          return "Legacy ARC4 active-mode listener. Avoid it for new installations; retain it only for an existing ARC4 peer requiring that mode. Use PCxx/PC9x for DXSpider and CC-Cluster. User welcome messages do not apply to this protocol.";
        case ServerIoType.Arc4Passive:
          return "Legacy ARC4 passive-mode listener. Avoid it for new installations; retain it only for an existing ARC4 peer requiring passive mode. Use PCxx/PC9x for DXSpider and CC-Cluster. User welcome messages do not apply to this protocol.";
        // Declared server members run 0 to 6, so (ServerIoType)7 or any larger cast value lands
        // here.
        default:
          return "Select a supported incoming connection protocol.";
      }
    }
  }
}

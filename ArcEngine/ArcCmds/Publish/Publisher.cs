/*
 * Routes a finished command's output by its distribution type to node peers, to local user
 * connections, or back to the requester, then releases the per-message temporary cache. Node
 * delivery sends ARC node XML or a PCxx line, the latter built per peer when a Pc9x component is
 * present. User delivery applies the chat-room or sysop target check, sends client XML to ARC
 * clients, and hands telnet and AGW/BPQ users to the per-message-type publishers. Every connection
 * loop iterates a copied list of the node's connection values.
 */
using System.Linq;
using System.Collections.Generic;

using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using ArcInterfaces;

namespace ArcEngine.ArcCmds.Publish {

  public sealed class Publisher {
    /// <summary>
    /// Always returns the same cmd, whatever the distribution type, and always cleans the temporary
    /// cache afterwards; ToAll and ToConnectedClientsOnly both reach nodes first and then users.
    /// </summary>
    public NodeUserCmd Process(NodeUserCmd cmd)
    {
      switch(cmd.Tx.DistroType) {
      case DistroType.ToAll:
        SendToNodes(cmd);
        SendToUsers(cmd);
        break;
      case DistroType.ToRequester:
        SendToTelnetUser(cmd.Requester, cmd);
        break;
      case DistroType.ToCall:
        SendToCall();
        break;
      case DistroType.ToCallPlusSsids:
        SendToCallPlusSsids();
        break;
      case DistroType.ToNodes:
        SendToNodes(cmd);
        break;
      case DistroType.ToPcxxNodes:
        SendToPcxxNodes(cmd);
        break;
      case DistroType.ToUsers:
        SendToUsers(cmd);
        break;
      case DistroType.ToPubChatRoom:
        SendToChatUsers(cmd);
        SendToNodes(cmd);
        break;
      case DistroType.ToPvtChatRoom:
        SendToChatUsers(cmd);
        SendToChatRoomPvtNodes(cmd);
        break;
      case DistroType.ToNode:
        SendToNode(cmd);
        break;
      case DistroType.ToConnectedClientsOnly:
        SendToNodes(cmd);
        SendToUsers(cmd);
        break;
      case DistroType.ToMatchingEchoReqt:
        SendEchoToRequester(cmd);
        break;
      case DistroType.ToSourceOnly:
        // A refused spot relayed by another node goes no further; the notice stays in Tx.Msg for
        // the caller's log.
        break;
      }

      // Runs after the switch so that every delivery path, including the per-user filter checks
      // looked up by Tx.Id, has finished before the cached entry is removed.
      CleanTmpCaches(cmd);

      return cmd;
    }

    static void CleanTmpCaches(NodeUserCmd cmd)
    {
      switch(cmd.Tx.MsgType) {
      case MsgType.Dx:
      case MsgType.DxLocal:
        cmd.Requester.Om.Caches.Dx.CleanTempCache(cmd.Tx.Id);
        break;
      case MsgType.Ann:
        cmd.Requester.Om.Caches.Ann.CleanTempCache(cmd.Tx.Id);
        break;
      case MsgType.Wx:
        cmd.Requester.Om.Caches.Wx.CleanTempCache(cmd.Tx.Id);
        break;
      }
    }

    static void SendToNodes(NodeUserCmd cmd)
    {
      // Skimmer spots and commands marked Pc9xLocalOnly never go to other nodes.
      if (cmd.Pc9xLocalOnly || cmd.Tx.DxCmdMsgExt.Skimmer) {
        return;
      }
      var nodeConnects = new List<ArcConnect>(cmd.Requester.Om.ThisNode.ArcConnects.Values);
      foreach(var arcConnect in nodeConnects) {
        // DxLocal messages, hidden, signed-out or disconnected peers and the requester itself are
        // skipped; connections in other states are ignored.
        if(cmd.Tx.MsgType != MsgType.DxLocal && arcConnect.SignedIn && arcConnect.IsVisible && arcConnect.Io.IsConnected && arcConnect.Id != cmd.Requester.Id) {
          switch(arcConnect.ConnectState) {
            case ConnectStateType.ArxNode: {
              // ARC nodes get WCY only if they support it, and nothing at all when no node XML was
              // built.
              if((cmd.Tx.MsgType == MsgType.Wcy && !arcConnect.SupportsArxWcy) || string.IsNullOrEmpty(cmd.Tx.NodeXml)) {
                break;
              }
              arcConnect.Send(cmd.Tx.NodeXml);
              break;
            }
            case ConnectStateType.PcxxNode:
              SendPcxx(arcConnect, cmd);
              break;
          }
        }
      }
    }

    static void SendToPcxxNodes(NodeUserCmd cmd)
    {
      if (cmd.Pc9xLocalOnly || cmd.Tx.DxCmdMsgExt.Skimmer) {
        return;
      }
      var nodeConnects = new List<ArcConnect>(cmd.Requester.Om.ThisNode.ArcConnects.Values);
      foreach(var arcConnect in nodeConnects) { 
        if(arcConnect.ConnectState == ConnectStateType.PcxxNode && cmd.Tx.MsgType != MsgType.DxLocal && arcConnect.SignedIn && arcConnect.IsVisible && arcConnect.Io.IsConnected && arcConnect.Id != cmd.Requester.Id) {
          SendPcxx(arcConnect, cmd);
        }
      }
    }

    static void SendPcxx(ArcConnect peer, NodeUserCmd cmd)
    {
      // Without a Pc9x component every peer gets the same Tx.Pcxx line; with one, the line is
      // built for each peer, and a blank result sends nothing to that peer.
      var pcxx = cmd.Requester.Om.Pc9x == null
        ? cmd.Tx.Pcxx
        : cmd.Requester.Om.Pc9x.Outbound(peer, cmd);
      if (!string.IsNullOrWhiteSpace(pcxx)) {
        peer.Send(pcxx);
      }
    }

    static void SendToUsers(NodeUserCmd cmd)
    {
      var users = new List<ArcConnect>(cmd.Requester.Om.ThisNode.ArcConnects.Values);
      foreach(var arcConnect in users) {
        if(arcConnect.SignedIn && arcConnect.ConnectState != ConnectStateType.RcvOnly) {
          // A target other than null, "*" or "WX" limits delivery. For "SYSOP" the user's call
          // must be in the configured sysop list; otherwise the target must be one of the user's
          // chat rooms. For example, rooms "Contest; dx" match target "DX".
          if(cmd.Pc9xTarget != null && cmd.Pc9xTarget != "*" && cmd.Pc9xTarget != "WX") {
            var recipients = cmd.Pc9xTarget == "SYSOP"
              ? cmd.Requester.Om.ArcServerCfg.PcxxCfg.Pc9xSysopRecipients
              : arcConnect.Cfg.Ann.ChatRooms;
            var wanted = cmd.Pc9xTarget == "SYSOP" ? arcConnect.Call : cmd.Pc9xTarget;
            // Entries are split on comma, space and semicolon and compared without regard to case;
            // a null list matches nothing, so that user is skipped.
            if((recipients ?? "").Split(new[] { ',', ' ', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Any(s => s.Equals(wanted, System.StringComparison.OrdinalIgnoreCase)) == false) {
              continue;
            }
          }
          switch(arcConnect.ConnectState) {
            case ConnectStateType.ArxClient: {
                // ARC6 client connections get client XML after the same beacon and FT4/FT8
                // skimmer checks as text users.
                if(cmd.Tx.MsgType is MsgType.Dx or MsgType.DxLocal && !ArcEngine.ArcCmds.Dx.BeaconSpotPolicy.Allows(arcConnect.Cfg.Dx, cmd.Tx.DxCmdMsgExt)) {
                  break;
                }
                // A skimmer FT4/FT8 spot must pass the client's DX filter, and nothing is sent
                // when no client XML was built.
                if((cmd.Tx.MsgType is MsgType.Dx or MsgType.DxLocal && (cmd.Tx.DxCmdMsgExt.Skimmer && (cmd.Tx.DxCmdMsgExt.Mode is "FT4" or "FT8") && !cmd.Requester.Om.Caches.Dx.IsSpotFilterOk(cmd.Tx.Id, arcConnect.Cfg.Dx.Filter)))
                || string.IsNullOrEmpty(cmd.Tx.ClientXml)) {
                  break;
                }
                arcConnect.Send(cmd.Tx.ClientXml);
                break;
              }
            case ConnectStateType.TelnetUser:
            case ConnectStateType.AgwBpqUser:
              SendToTelnetUser(arcConnect, cmd);
              break;
          }
        }
      }
    }

    static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd)
    {
      // Requester delivery checks sign-in and receive-only state again, because it is also reached without
      // passing through SendToUsers.
      if(!user.SignedIn || user.ConnectState == ConnectStateType.RcvOnly) {
        return;
      }
      // Message types not listed here send nothing; General sends the message lines without any
      // per-user settings.
      switch(cmd.Tx.MsgType) {
      case MsgType.Dx:
      case MsgType.DxLocal:
        PublishDx.SendToTelnetUser(user, cmd);
        break;
      case MsgType.Ann:
        PublishAnn.SendToTelnetUser(user, cmd);
        break;
      case MsgType.Wx:
        PublishWx.SendToTelnetUser(user, cmd);
        break;
      case MsgType.Wwv:
        PublishWwv.SendToTelnetUser(user, cmd);
        break;
      case MsgType.Wcy:
        PublishWcy.SendToTelnetUser(user, cmd);
        break;
      case MsgType.General:
        user.Send(cmd.Tx.Msg);
        break;
      }
    }

    static void SendEchoToRequester(NodeUserCmd cmd)
    {
      // A spot that was accepted is echoed through the requester's own DX settings; a refusal
      // notice, which has no formatted spot, goes to the requester as plain text.
      if(cmd.Tx.MsgType is MsgType.Dx or MsgType.DxLocal && string.IsNullOrEmpty(cmd.Tx.ClientXml)) {
        if(cmd.Requester.SignedIn) {
          cmd.Requester.Send(cmd.Tx.Msg);
        }
        return;
      }
      SendToTelnetUser(cmd.Requester, cmd);
    }

    static void SendToCall()
    {
    }

    static void SendToCallPlusSsids()
    {
    }

    static void SendToNode(NodeUserCmd cmd)
    {
      // Sends the message lines back on the requester's connection.
      cmd.Requester.Send(cmd.Tx.Msg);
    }

    static void SendToChatUsers(NodeUserCmd cmd)
    {
    }

    static void SendToChatRoomPvtNodes(NodeUserCmd cmd)
    {
    }
  }
}

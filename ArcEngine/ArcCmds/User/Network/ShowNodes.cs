/*
 * Reports direct peer nodes and remote node reachability for SHOW NODES. When om.Pc9x exists, it
 * supplies the direct peers, a map from remote nodes to first-hop peers and a truncation flag.
 * Otherwise Exec lists this node's signed-in, visible, connected ARX and PCxx nodes as direct
 * peers, with an empty map marked as truncated. ShowNodeRoutes.Format turns these values into the
 * lines that are published.
 */
using ArcEngine.ArcCmds.Publish;
using System;
using System.Linq;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowNodesHelp")]
  public sealed class ShowNodesHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Show Nodes - Direct peers and remote node reachability");
      cmd.Tx.Msg.Add("    SHow NOdes");
      cmd.Tx.Msg.Add("    SHow/NOdes");
      // Per the help text, views that are incomplete or truncated are marked in the output.
      cmd.Tx.Msg.Add("Direct peers are locally connected nodes. Remote nodes are grouped by");
      cmd.Tx.Msg.Add("reachable first-hop peers. Multiple routes list those peers, not complete");
      cmd.Tx.Msg.Add("physical paths. Users are not listed. Incomplete/truncated views are marked.");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      var pub = new Publisher();
      pub.Process(cmd);
    }
  }

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "ShowNodes")]
  public sealed class ShowNodes : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      var om = cmd.Requester.Om;
      string[] directPeers;
      bool truncated;
      System.Collections.Generic.Dictionary<string, string[]> reachability;
      if (om.Pc9x != null)
      {
        reachability = om.Pc9x.NodeReachability(out directPeers, out truncated);
      }
      else
      {
        // Without Pc9x, only direct connections are known. A connection must pass all of these
        // checks: signed in, visible, with a non-null Io that reports connected.
        directPeers = om.ThisNode.ArcConnects.Values
          .Where(c => c.SignedIn && c.IsVisible && c.Io != null && c.Io.IsConnected &&
                      (c.ConnectState == ArcInterfaces.ConnectStateType.ArxNode ||
                       c.ConnectState == ArcInterfaces.ConnectStateType.PcxxNode))
          .Select(c => c.Call).ToArray();
        // The Ordinal comparer makes node call keys case-sensitive; the map stays empty on this
        // path.
        reachability = new System.Collections.Generic.Dictionary<string,string[]>(System.StringComparer.Ordinal);
        // Truncated is set because remote nodes cannot be known here, so Format receives an
        // incomplete view.
        truncated = true;
      }
      cmd.Tx.DistroType = DistroType.ToRequester;
      foreach (var line in ShowNodeRoutes.Format(om.ThisNode.Call,directPeers,reachability,truncated))
      {
        cmd.Tx.Msg.Add(line);
      }
      var pub = new Publisher();
      pub.Process(cmd);
    }
  }
}

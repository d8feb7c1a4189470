/*
 * Lists known DX clusters whose callsigns start with a given prefix. ShowDxClusters requires
 * exactly one prefix argument of 1 to 12 letters or digits. It upper-cases the prefix, asks the DX
 * cluster cache for matches and prints one fixed-width row per cluster plus a count line. Bad
 * input adds an error line and falls through to ShowDxClustersHelp.
 */
using ArcEngine.ArcCmds.Publish;
using System;
using System.Collections.Generic;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowDxClustersHelp")]
  public sealed class ShowDxClustersHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Show DXClusters - List DX clusters whose callsigns begin with a prefix.");
      cmd.Tx.Msg.Add("    SHow DXClusters K");
      cmd.Tx.Msg.Add("    SHow/DXClusters/VE");
      cmd.Tx.Msg.Add("    SH DXCL K1");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      new Publisher().Process(cmd);
    }
  }

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "ShowDxClusters")]
  public sealed class ShowDxClusters : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      // Split[2] is the prefix, so "SH DXCL K1" has three parts. The length test runs first, so
      // Split[2] is only read when it exists.
      if (cmd.Rx.Split.Length != 3 || !IsValidPrefix(cmd.Rx.Split[2]))
      {
        cmd.Tx.Msg.Add("Error processing Show DXClusters command: " + cmd.Rx.Msg);
        new ShowDxClustersHelp().Exec(cmd);
        return;
      }

      var prefix = cmd.Rx.Split[2].ToUpperInvariant();
      var clusters = cmd.Requester.Om.Caches.DxCluster.GetDxClustersByPrefix(prefix);
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Call         Host                                  Port  Software");
      foreach (var info in clusters)
      {
        // Columns are 13, 38 and 6 wide; PadRight does not cut longer values, so a long value
        // shifts the rest of the row.
        cmd.Tx.Msg.Add(info.Call.PadRight(13) + info.Url.PadRight(38) + info.Port.PadRight(6) + info.Type);
      }
      // The "s" is dropped only for exactly one match: "1 cluster found" versus "0 clusters
      // found".
      cmd.Tx.Msg.Add(clusters.Count + " cluster" + (clusters.Count == 1 ? string.Empty : "s") + " found for prefix " + prefix + ".");
      new Publisher().Process(cmd);
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
    /// </summary>
    private static bool IsValidPrefix(string prefix)
    {
      if (string.IsNullOrEmpty(prefix) || prefix.Length > 12)
      {
        return false;
      }
      foreach (var ch in prefix)
      {
        if (!char.IsLetterOrDigit(ch))
        {
          return false;
        }
      }
      return true;
    }
  }
}

/*
 * Holds the retired SHOW AUX command. ShowAux and ShowAuxHelp now only publish a message that
 * points users to SHOW NODES, SHOW CONNECTS, SHOW USERS and the sysop Health window. ShowAuxOLD
 * keeps the old table layout: a header, one row per AuxConnectionDat with its share of
 * non-duplicate spots, and a totals row. AuxConnectionDat derives NonDupeSpots from spots minus
 * dupes and renders one padded row.
 */
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using System;
using System.Collections.Generic;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "ShowAux")]
  public sealed class ShowAux : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      // Retired command: no arguments are read, and the reply is this single line.
      cmd.Tx.Msg.Add("SHOW AUX is not available. Use SHOW NODES or SHOW USERS for connection summaries; the sysop Health window provides feed diagnostics.");
      var pub = new Publisher();
      pub.Process(cmd);
    }
  }

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowAuxHelp")]
  public sealed class ShowAuxHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Show AUX - This retired summary is no longer available.");
      cmd.Tx.Msg.Add("    SHow NOdes       - Display connected nodes");
      cmd.Tx.Msg.Add("    SHow CONNects    - Display this node's active connections");
      cmd.Tx.Msg.Add("    SHow Users       - Display connected users");
      cmd.Tx.Msg.Add("    Feed diagnostics are available to the sysop in the Health window.");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more network options)");

      var pub = new Publisher();
      pub.Process(cmd);
    }
  }

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowAuxOLD")]
  public sealed class ShowAuxOLD : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {      
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Aux connections   Connected   Dupes/Hr   CacheSpots/Hr   Contribution %");

      var totSpotsHour = 0;
      var totDupesHour = 0;

      var dat = new List<AuxConnectionDat>();
      foreach (var node in cmd.Requester.Om.ThisNode.ArcConnects)
      {
      }

      // The non-duplicate total is spots minus dupes; for example, 500 spots and 40 dupes give
      // 460. It is the denominator for every contribution.
      var totNonAuxSpotsHour = totSpotsHour - totDupesHour;


      foreach (var centre in dat)
      {
        var cp = 0.0;
        // A positive total is required to avoid division by zero; with no spots, every
        // contribution stays 0.0.
        if (totNonAuxSpotsHour > 0)
        {
          // Contribution is stored as a fraction, for example 115/460 = 0.25, while GetSummary
          // computes its own percentage for display.
          cp = ((double)centre.NonDupeSpots / totNonAuxSpotsHour);
        }
        centre.Contribution = cp;
        cmd.Tx.Msg.Add(centre.GetSummary(totNonAuxSpotsHour));
      }

      // print the totals
      var tots = "Total".PadLeft(13,' ') + "         ";
      tots += " " + totSpotsHour.ToString().PadLeft(12,' ') + totDupesHour.ToString().PadLeft(11,' ');
      cmd.Tx.Msg.Add(tots);

      var p = new Publisher();
      p.Process(cmd);
    }
  }

  /// <summary>
  /// Counters for one row of the old AUX table. Build it through GetDat so that NonDupeSpots
  /// matches Spots minus Dupes.
  /// </summary>
  internal class AuxConnectionDat
  {
    public string Call { get; set; }
    public int Spots { get; set; }
    public int Dupes { get; set; }

    public int NonDupeSpots { get; set; }
    public double Contribution { get; set; }
    public bool IsConnected { get; set; }


    /// <summary>
    /// NonDupeSpots is computed once here; setting Spots or Dupes later does not update it.
    /// </summary>
    public static AuxConnectionDat GetDat(string call, int spots, int dupes, bool isConnected)
    {
      var dat = new AuxConnectionDat()
      {
        Call = call,
        Spots = spots,
        Dupes = dupes,
        NonDupeSpots = spots - dupes,
        IsConnected = isConnected
      };
      return dat;
    }

    public string GetSummary(int nonDupeTotal)
    {
      // Call is right-aligned in 13 columns, followed by nine spaces, the Y/N connected flag,
      // dupes in 12 columns and spots in 11.
      string outString = Call.PadLeft(13, ' ') + "         ";
      outString += (IsConnected ? "Y" : "N");
      outString += Dupes.ToString().PadLeft(12, ' ') + Spots.ToString().PadLeft(11, ' ');
      // The percentage column is left out entirely when the total is zero or less. For example,
      // 115 non-dupe spots of 460 gives 11500/460 = 25.0.
      if (nonDupeTotal > 0)
      {
        var d = (double)(NonDupeSpots * 100) / nonDupeTotal;
        outString += d.ToString("0.0").PadLeft(13, ' ');
      }

      return outString;
    }
  }
}

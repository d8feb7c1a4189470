/*
 * Handles SHOW TALK OPTIONS by listing the requester's talk count and output setting. Any other
 * token count or an exception goes to OnError with the options help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Talk;

#region SHOW TALK OPTIONS
public sealed class ShowTalkOptions:IArcCmd
{
  #region PRIVATE
  private static void OnError(NodeUserCmd cmd)
  {
    cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
    var helpCmd = new ShowTalkOptionsHelp();
    helpCmd.Exec(cmd);
    Publisher publisher = new ();
    publisher.Process(cmd);
  }

  public void Exec(NodeUserCmd cmd)
  {
    try
    {
      // Any extra argument, such as "Show Talk Options x", counts as an error.
      if (cmd.Rx.Split.Length == 3)
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Talk configuration options: ");
        cmd.Tx.Msg.Add("   Talk count: " + cmd.Requester.Cfg.Talk.NmbrSpots);
        ShowOutput(cmd);
        Publisher publisher = new ();
        publisher.Process(cmd);
      }
      else
      {
        OnError(cmd);
      }
    }
    catch (Exception)
    {
      OnError(cmd);
    }
  }

  private static void ShowOutput(NodeUserCmd cmd)
  {
    var output = "   Talk output: ";
    // On is labelled "USER" here, and any value other than On or Off adds no label.
    switch (cmd.Requester.Cfg.Talk.Output)
    {
      case OutputType.Off:
        output += "OFF";
        break;
      case OutputType.On:
        output += "USER";
        break;
    }
    cmd.Tx.Msg.Add(output);
  }
  #endregion
}
#endregion

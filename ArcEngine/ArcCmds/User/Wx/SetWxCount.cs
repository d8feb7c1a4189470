/*
 * Handles SET WX COUNT. It takes one numeric argument, clamps it to MaxNmbrWxSpots, saves it in
 * the requester's Wx config through the user cache and replies. Wrong token counts, non-numeric
 * input or exceptions go to OnError, whose help call publishes the error line.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Wx;
#region SET WX COUNT
public sealed class SetWxCount : IArcCmd
{

  private static void OnError(NodeUserCmd cmd)
  {
    cmd.Tx.Msg.Add("Error processing Set Wx Count command: " + cmd.Rx.Msg);
    var helpCmd = new SetWxCountHelp();
    helpCmd.Exec(cmd);
  }

  public void Exec(NodeUserCmd cmd)
  {
    try
    {
      if (cmd.Rx.Split.Length == 4)
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        if (UtilsNumeric.IsNumeric(cmd.Rx.Split[3]))
        {
          // With a limit of 50, "Set Wx Count 80" stores 50 and reports the limit.
          if (Convert.ToInt32(cmd.Rx.Split[3]) > cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrWxSpots)
          {
            cmd.Requester.Cfg.Wx.NmbrSpots = cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrWxSpots;
            cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
            cmd.Tx.Msg.Add("WX count set to the max limit of: " + cmd.Requester.Cfg.Wx.NmbrSpots);
          }
          else
          {
            cmd.Requester.Cfg.Wx.NmbrSpots = Convert.ToInt32(cmd.Rx.Split[3]); // Nmbr
            cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
            cmd.Tx.Msg.Add("WX count set to: " + cmd.Requester.Cfg.Wx.NmbrSpots);
          }

          Publisher publisher = new ();
          publisher.Process(cmd);
        }
        else
        {
          OnError(cmd);
        }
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
}
#endregion

/*
 * Handles SET TALK COUNT. It takes one numeric argument, clamps it to the server's
 * MaxNmbrTalkSpots, stores it in the requester's Talk config, saves the user through the user
 * cache and replies. Wrong input or any exception goes to OnError, which adds an error line and
 * the usage help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Talk;
#region SET TALK COUNT
public sealed class SetTalkCount:IArcCmd
{

  private static void OnError(NodeUserCmd cmd)
  {
    cmd.Tx.Msg.Add("Error processing Set Talk Count command: " + cmd.Rx.Msg);
    var helpCmd = new SetTalkCountHelp();
    helpCmd.Exec(cmd);
    Publisher publisher = new ();
    publisher.Process(cmd);
  }

  public void Exec(NodeUserCmd cmd)
  {
    try
    {
      // Expects exactly four tokens, as in "Set Talk Count 50"; the count is token 3.
      if (cmd.Rx.Split.Length == 4)
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        if (UtilsNumeric.IsNumeric(cmd.Rx.Split[3]))
        {
          // Values above the limit are clamped. With a limit of 100, an input of 250 stores 100.
          if (Convert.ToInt32(cmd.Rx.Split[3]) > cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrTalkSpots)
          {
            cmd.Requester.Cfg.Talk.NmbrSpots = cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrTalkSpots;
            cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
            cmd.Tx.Msg.Add("Talk count set to the max limit of: " + cmd.Requester.Cfg.Talk.NmbrSpots);
          }
          else
          {
            cmd.Requester.Cfg.Talk.NmbrSpots = Convert.ToInt32(cmd.Rx.Split[3]); // Nmbr
            cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
            cmd.Tx.Msg.Add("Talk count set to: " + cmd.Requester.Cfg.Talk.NmbrSpots);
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
      // A conversion failure also lands here, such as a number beyond the Int32 range.
      OnError(cmd);
    }
  }
}
#endregion

/*
 * Handles the user log-off command and its help text. Bye sends the logout message to the
 * requester, marks them signed out, stamps the logout time in UTC, refreshes the user cache and
 * then disconnects. Extra arguments or a thrown exception go to OnError, which adds an error line
 * and then runs ByeHelp, so the help text is published in the same reply.
 */
using ArcEngine.ArcCmds.Publish;
using System;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ByeHelp")]
  public sealed class ByeHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Bye - Log off the cluster. Examples:");
      cmd.Tx.Msg.Add("    Bye");
      cmd.Tx.Msg.Add("    QUIT");
      cmd.Tx.Msg.Add("    EXIT");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      var p = new Publisher();
      p.Process(cmd);
    }
  }

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "Bye")]
  public sealed class Bye : IArcCmd
  {
    private static void OnError(NodeUserCmd cmd)
    {
      cmd.Tx.Msg.Add("Error processing Bye command: " + cmd.Rx.Msg);
      var h = new ByeHelp();
      h.Exec(cmd);
    }

    public void Exec(NodeUserCmd cmd)
    {
      // The logout message is fetched before the try block, so an exception here is not handled by
      // the catch below.
      string msg = Login.GetLogoutMessage(cmd.Requester);

      try
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        // Only the bare command word is accepted; for example "BYE NOW" splits into two parts and
        // goes to OnError.
        if (cmd.Rx.Split.Length == 1)
        {
          // The message is sent before Disconnect, while the connection is still open.
          cmd.Requester.Send(msg);
          cmd.Requester.SignedIn = false;
          cmd.Requester.Cfg.LogoutDateTime = DateTime.UtcNow;
          cmd.Requester.UpdateUserCache();
          cmd.Requester.Disconnect();
        }
        else
        {
          OnError(cmd);
        }
      }
      catch (Exception)
      {
        // Any failure in the sign-out steps produces the error line and the help text.
        OnError(cmd);
      }
    }
  }
}

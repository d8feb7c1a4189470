/*
 * Holds the SET TALK OUTPUT command and its help text. The command accepts ON or OFF in any letter
 * case, stores the matching OutputType in the requester's Talk config, saves the user and echoes
 * the value. Any other input or an exception sends an error line followed by the help, and the
 * help does the publishing.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Talk;

#region HELP SET TALK OUTPUT
public sealed class SetTalkOutputHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("Help Set Talk Output - Include or suppress incoming private TALK messages. Examples:");
    cmd.Tx.Msg.Add("    SEt Talk Output Off");
    cmd.Tx.Msg.Add("    SEt/Talk/Output On");
    cmd.Tx.Msg.Add("    SHow Talk Output");
    cmd.Tx.Msg.Add("    CHAT groups, announcements, weather and DX spots are unaffected.");
    cmd.Tx.Msg.Add("    Outgoing TALK remains available; replies are not displayed while output is OFF.");
    new Publisher().Process(cmd);
  }
}

#endregion

#region SET TALK OUTPUT
public sealed class SetTalkOutput : IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    try
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      if (cmd.Rx.Split.Length != 4)
      {
        OnError(cmd);
        return;
      }

      // Upper-casing makes "on", "On" and "ON" equal, and the reply echoes the upper-case form.
      var value = cmd.Rx.Split[3].ToUpperInvariant();
      if (value != "ON" && value != "OFF")
      {
        OnError(cmd);
        return;
      }

      cmd.Requester.Cfg.Talk.Output = value == "ON" ? OutputType.On : OutputType.Off;
      cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
      cmd.Tx.Msg.Add("Talk output set to: " + value);
      new Publisher().Process(cmd);
    }
    catch (Exception) { OnError(cmd); }
  }

  private static void OnError(NodeUserCmd cmd)
  {
    cmd.Tx.Msg.Add("Error processing Set Talk Output command.");
    // The help's own Publisher call also delivers the error line queued just before it.
    new SetTalkOutputHelp().Exec(cmd);
  }
}
#endregion

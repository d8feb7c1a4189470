/*
 * Sets how the requester's DX spots are delivered, using the fourth command token, and saves the
 * choice to the user cache. Exec accepts only a four-token command, maps the upper-cased word to
 * an OutputType, upserts the requester, confirms and publishes. Wrong token counts, unknown words
 * and exceptions go to OnError. OnError queues the echoed raw command and hands over to
 * SetDxOutputHelp, which publishes it with the help text.
 */
using ArcEngine.ArcCmds.Publish;
using System;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>
  /// Accepts exactly four tokens; the fourth is OFF, ON, AR17 or XML in any case.
  /// </summary>
  public sealed class SetDxOutput : IArcCmd
  {
    /// <summary>
    /// Echoes the whole raw line without trimming, then relies on SetDxOutputHelp.Exec to publish
    /// both the error and the help.
    /// </summary>
    private static void OnError(NodeUserCmd cmd)
    {
      cmd.Tx.Msg.Add("Error processing Set Dx Output command: " + cmd.Rx.Msg);
      SetDxOutputHelp setDxOutputHelp = new();
      setDxOutputHelp.Exec(cmd);
    }

    public void Exec(NodeUserCmd cmd)
    {
      try
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        if (cmd.Rx.Split.Length == 4)
        {
          Publisher publisher = new();
          switch (cmd.Rx.Split[3].ToUpper())
          {
            case "OFF":
              cmd.Requester.Cfg.Dx.Output = OutputType.Off;
              // The setting is saved before confirming, so it persists across connections.
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX output set to: OFF");
              publisher.Process(cmd);
              break;
            case "ON":
              cmd.Requester.Cfg.Dx.Output = OutputType.On;
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX output set to: ON");
              publisher.Process(cmd);
              break;
            case "AR17":
              cmd.Requester.Cfg.Dx.Output = OutputType.AR17;
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX output set to: AR17");
              publisher.Process(cmd);
              break;
            case "XML":
              cmd.Requester.Cfg.Dx.Output = OutputType.XML;
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX output set to: XML");
              publisher.Process(cmd);
              break;
            // Unknown values such as SET DX OUTPUT AUTO land here, and Output stays unchanged.
            default:
              OnError(cmd);
              break;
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
}

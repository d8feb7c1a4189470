/*
 * Changes the requester's DX delivery mode from the fourth token of the command and saves it to
 * the user cache. Exec checks for exactly four tokens, maps the upper-cased token to one of four
 * DxModeType values, upserts the requester, confirms and publishes. Any other token count, an
 * unknown word or an exception goes to OnError. OnError queues the echoed command line and then
 * runs SetDxModeHelp, whose Exec publishes both.
 */
using System;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>
  /// Accepts exactly four tokens; the fourth selects the mode case-insensitively.
  /// </summary>
  public sealed class SetDxMode : IArcCmd
  {
    private static void OnError(NodeUserCmd cmd)
    {
      cmd.Tx.Msg.Add("Error processing Set Dx Mode command: " + cmd.Rx.Msg);
      SetDxModeHelp setDxModeHelp = new();
      setDxModeHelp.Exec(cmd);
    }

    public void Exec(NodeUserCmd cmd)
    {
      try
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        Publish.Publisher publisher = new();
        // Any other token count, including extra words, is reported as an error without changing
        // the mode.
        if (cmd.Rx.Split.Length == 4)
        {
          // Upper-casing lets open, Open and OPEN select the same case. For example, SET DX MODE
          // needs stores DxModeType.Needs.
          switch (cmd.Rx.Split[3].ToUpper())
          {
            case "OPEN":
              cmd.Requester.Cfg.Dx.Mode = DxModeType.Open;
              // Each mode is persisted with UpSert before the confirmation is sent.
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX mode set to: OPEN");
              publisher.Process(cmd);
              break;
            case "FILTER":
              cmd.Requester.Cfg.Dx.Mode = DxModeType.Filter;
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX mode set to: FILTER");
              publisher.Process(cmd);
              break;
            case "NEEDS":
              cmd.Requester.Cfg.Dx.Mode = DxModeType.Needs;
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX mode set to: NEEDS");
              publisher.Process(cmd);
              break;
            case "DEBUG":
              cmd.Requester.Cfg.Dx.Mode = DxModeType.Debug;
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX mode set to: DEBUG");
              publisher.Process(cmd);
              break;
            // An unrecognised word leaves the stored mode untouched, because no assignment happens
            // before OnError.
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

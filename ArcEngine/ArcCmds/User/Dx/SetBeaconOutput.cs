/*
 * Switches live beacon spots on or off for the requester, saves the profile and replies only to
 * them. Malformed input or any exception falls back to an error line plus the beacon help.
 */
using System;

namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>Toggles this connection's live propagation-beacon delivery.</summary>
  public sealed class SetBeaconOutput : IArcCmd
  {
    /// <inheritdoc />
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

        // Upper-casing lets on, On or ON all match, and any other word is an error.
        string requested = cmd.Rx.Split[3].ToUpperInvariant();
        if (requested != "ON" && requested != "OFF")
        {
          OnError(cmd);
          return;
        }

        cmd.Requester.Cfg.Dx.BeaconOutput = requested == "ON";
        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
        cmd.Tx.Msg.Add("Beacon output set to: " + requested);
        new Publish.Publisher().Process(cmd);
      }
      catch (Exception)
      {
        OnError(cmd);
      }
    }

    private static void OnError(NodeUserCmd cmd)
    {
      cmd.Tx.Msg.Add("Error processing Set Beacon Output command: " + cmd.Rx.Msg);
      // The help command publishes the reply, so the error line added above goes out together with
      // the help text.
      new SetBeaconOutputHelp().Exec(cmd);
    }
  }
}


/*
 * Sends the requester a fixed list of SHOW DX examples, including how to view beacon history, and
 * publishes it at once.
 */
namespace ArcEngine.ArcCmds.User.Dx
{
  public sealed class ShowDxHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Show DX - Show past DX spots. Examples:");
      cmd.Tx.Msg.Add("    SHow Dx");
      cmd.Tx.Msg.Add("    SHow Dx SpotterCont=NA");
      cmd.Tx.Msg.Add("    SHow/Dx SpotterCty=k");
      cmd.Tx.Msg.Add("    SHow/Dx spotter=N0CALL");
      cmd.Tx.Msg.Add("    SHow/Dx Band=40");
      // These beacon lines repeat the count-and-criteria syntax and history notes also given in
      // SetBeaconOutputHelp, so a change to one text usually needs the other.
      cmd.Tx.Msg.Add("    SHow Dx Beacon [count] [criteria] - Show classified propagation-beacon history");
      cmd.Tx.Msg.Add("    SHow Dx Beacons 25 Band=10 - BEACONS is an alias; normal criteria are accepted");
      cmd.Tx.Msg.Add("    Beacon history bypasses the saved DX filter and remains available when live output is OFF.");
      cmd.Tx.Msg.Add("    Send each command on its own line; commas do not separate commands.");

      Publish.Publisher publisher = new();
      publisher.Process(cmd);
    }
  }
}

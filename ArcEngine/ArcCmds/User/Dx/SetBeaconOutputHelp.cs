
/*
 * Sends the requester fixed help text for the beacon output, filter and history commands, then
 * publishes it. SetBeaconOutput also runs it after any error, so these lines follow that error
 * message.
 */
namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>Explains propagation-beacon include/exclude and history commands.</summary>
  public sealed class SetBeaconOutputHelp : IArcCmd
  {
    /// <inheritdoc />
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Beacon - Manage propagation-beacon output, filtering and history:");
      cmd.Tx.Msg.Add("    Include or suppress live beacon spots:");
      cmd.Tx.Msg.Add("    SEt Beacon Output Off");
      cmd.Tx.Msg.Add("    SEt/Beacon/Output On");
      cmd.Tx.Msg.Add("    SHow Beacon Output");
      cmd.Tx.Msg.Add("    OFF is the fast master gate; ON allows the normal DX filter to decide.");
      cmd.Tx.Msg.Add("    Use SET DX FILTER NOT BEACON for composable filtering; BEACONS is an alias.");
      cmd.Tx.Msg.Add("    Use SHOW DX BEACON [count] [criteria] to review matching history.");
      cmd.Tx.Msg.Add("    Historical review remains available while live beacon output is OFF.");
      cmd.Tx.Msg.Add("    Beacon status uses /B, /BCN, BEACON, NCDXF, standalone BCN or IBP markers.");
      // Publishing here sends every message line built up so far, including any error lines the
      // calling command added first.
      new Publish.Publisher().Process(cmd);
    }
  }
}


/*
 * Reports the requester's live beacon setting as ON or OFF, the same words SetBeaconOutput
 * accepts, in a reply sent only to them.
 */
namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>Shows this connection's live propagation-beacon preference.</summary>
  public sealed class ShowBeaconOutput : IArcCmd
  {
    /// <inheritdoc />
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add($"Beacon output: {(cmd.Requester.Cfg.Dx.BeaconOutput ? "ON" : "OFF")}");
      new Publish.Publisher().Process(cmd);
    }
  }
}

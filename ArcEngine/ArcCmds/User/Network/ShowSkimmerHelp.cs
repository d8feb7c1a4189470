/*
 * Publishes the usage text for SHOW SKIMMER to the requester only, giving both the spaced form and
 * the abbreviated slash form.
 */
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Network
{

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowSkimmerHelp")]
  public sealed class ShowSkimmerHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Show SKimmer - Display skimmer node status");
      cmd.Tx.Msg.Add("    SHow Skimmer");
      cmd.Tx.Msg.Add("    SHow/SK");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      var p = new Publisher();
      p.Process(cmd);
    }
  }
}

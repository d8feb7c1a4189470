/*
 * Publishes the usage text for SHOW SKIMCTY to the requester only; the band examples use the same
 * numbers that ShowSkimCty accepts.
 */
using ArcEngine.ArcCmds.Publish;


namespace ArcEngine.ArcCmds.User.Network
{

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowSkimCtyHelp")]
  public sealed class ShowSkimCtyHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Show SKIMCty - Display each CTY and reporting skimmers");
      cmd.Tx.Msg.Add("    SHow SKIMCty 20");
      cmd.Tx.Msg.Add("    SHow/SKIMCty 40");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      var p = new Publisher();
      p.Process(cmd);
    }
  }
}

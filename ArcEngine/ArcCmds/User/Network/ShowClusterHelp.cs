/*
 * Publishes the usage text for SHOW CLUSTER to the requester only, showing both the spaced form
 * and the slash form of the command.
 */
using ArcEngine.ArcCmds.Publish;
using System;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowClusterHelp")]
  public sealed class ShowClusterHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Show CLuster - Display the node and user connects.");
      cmd.Tx.Msg.Add("    SHow Cluster");
      cmd.Tx.Msg.Add("    SHow/Cluster");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      var pub = new Publisher();
      pub.Process(cmd);
    }
  }
}

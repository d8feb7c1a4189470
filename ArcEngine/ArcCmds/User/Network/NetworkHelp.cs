/*
 * Lists the network-related user commands and their abbreviations in one help reply addressed only
 * to the requester. Each line is appended to cmd.Tx.Msg in display order, and the Publisher call
 * after the last line sends the whole block.
 */
using System;

using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "NetworkHelp")]
  public sealed class NetworkHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Network - Display information about the cluster network. Commands:");
      cmd.Tx.Msg.Add("    Bye or QUIT  - Log off the cluster");
      cmd.Tx.Msg.Add("    CLEAR        - Clear the screen");
      cmd.Tx.Msg.Add("    SHow Cluster - Display the node and user connects");
      cmd.Tx.Msg.Add("    SHow CONNects - Display this node's active connections");
      cmd.Tx.Msg.Add("    SHow DXClusters <prefix> - List cluster connection addresses");
      cmd.Tx.Msg.Add("    SHow NOdes   - Display the connected nodes");
      cmd.Tx.Msg.Add("    SHow SKimmer - Skimmer nodes and status");
      cmd.Tx.Msg.Add("    SHow SKIMCty <band> - Display skimmer coverage by country");
      cmd.Tx.Msg.Add("    SHow Users   - Display the users connected to the node");
      cmd.Tx.Msg.Add("    SHow LOg     - Display the log");
      // AUX stays listed, but the ShowAux command now only returns a message that points to other
      // commands.
      cmd.Tx.Msg.Add("    SHow AUX     - Retired summary; directs you to current commands");
      // The example shows the slash form that the per-command help classes in this namespace also
      // list.
      cmd.Tx.Msg.Add("    (Type HELP and command for more details,  EX: HElp/SHow/Cluster)");

      var p = new Publisher();
      p.Process(cmd);
    }
  }
}

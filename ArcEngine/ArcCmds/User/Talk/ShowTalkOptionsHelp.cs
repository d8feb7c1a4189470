/*
 * Queues the usage text and examples for SHOW TALK OPTIONS and publishes them to the requester.
 * ShowTalkOptions' error path calls it.
 */
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Talk;

#region HELP SHOW TALK OPTIONS
public sealed class ShowTalkOptionsHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("SHow Talk Options - Shows the Talk configuration options. Examples:");
    cmd.Tx.Msg.Add("    Show Talk Options");
    cmd.Tx.Msg.Add("    Sh/Talk/O");
    cmd.Tx.Msg.Add("    Sh Talk Opt");

    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

/*
 * Queues the SHOW TALK usage text and publishes it to the requester, together with any error line
 * ShowTalk queued first.
 */
using ArcEngine.ArcCmds.Publish;
namespace ArcEngine.ArcCmds.User.Talk;

#region HELP SHOW TALK HELP
public sealed class ShowTalkHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("Show Talk - Shows talk messages. Examples:");
    cmd.Tx.Msg.Add("    Show Talk");
    cmd.Tx.Msg.Add("    Show/Talk");

    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

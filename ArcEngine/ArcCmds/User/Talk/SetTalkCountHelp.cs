/*
 * Queues the usage text and examples for SET TALK COUNT and publishes them to the requester.
 * SetTalkCount's error path calls it.
 */
using ArcEngine.ArcCmds.Publish;
namespace ArcEngine.ArcCmds.User.Talk;

#region HELP SET TALK COUNT HELP
public sealed class SetTalkCountHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("SEt Talk Count - Sets the default number of displayed messages. Examples:");
    cmd.Tx.Msg.Add("    Set Talk Count 50");
    cmd.Tx.Msg.Add("    Set/Talk/Count 25");
    cmd.Tx.Msg.Add("    SE T Cou 10");

    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

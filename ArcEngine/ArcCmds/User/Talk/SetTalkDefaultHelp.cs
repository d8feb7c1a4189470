/*
 * Queues the usage text and examples for SET TALK DEFAULT, the Talk options reset, and publishes
 * them to the requester.
 */
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Talk;

#region HELP SET TALK DEFAULT
public sealed class SetTalkDefaultHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("SEt Talk Default - Sets the Talk options back to their default state. Examples:");
    cmd.Tx.Msg.Add("    Set Talk Default");
    cmd.Tx.Msg.Add("    Set/T/Default");
    cmd.Tx.Msg.Add("    Se T D");
    
    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

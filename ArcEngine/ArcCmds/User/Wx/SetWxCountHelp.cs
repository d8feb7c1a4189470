/*
 * Queues the SET WX COUNT usage text, examples and pointers to related help, then publishes them
 * to the requester. SetWxCount's OnError relies on this call to deliver its error line.
 */
using ArcEngine.ArcCmds.Publish;
namespace ArcEngine.ArcCmds.User.Wx;

#region HELP SET WX COUNT HELP
public sealed class SetWxCountHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("Help Set WX Count - Set the default number of displayed spots. Examples:");
    cmd.Tx.Msg.Add("    SEt WX Count 20");
    cmd.Tx.Msg.Add("    SEt/WX/Count 10");
    cmd.Tx.Msg.Add("    se wx c 15");
    cmd.Tx.Msg.Add("    See also: SHOW/WX/Options and help at https://cluster-docs.example");
    cmd.Tx.Msg.Add("    (Type HElp/Wx for more options)");

    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

/*
 * Queues the usage text and examples for SET WX DEFAULT, with pointers to the WX options and help
 * list, and publishes them to the requester.
 */
using ArcEngine.ArcCmds.Publish;
namespace ArcEngine.ArcCmds.User.Wx;

#region HELP SET WX DEFAULT
public sealed class SetWxDefaultHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("Help Set WX Default - Sets the WX options to the default state. Examples:");
    cmd.Tx.Msg.Add("    SEt WX Default");
    cmd.Tx.Msg.Add("    SEt/WX/Default");
    cmd.Tx.Msg.Add("    See also: SHOW/WX/Options and help at https://cluster-docs.example"); 
    cmd.Tx.Msg.Add("    (Type HElp/Wx for more options)");

    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

using ArcEngine.ArcCmds.Publish;
namespace ArcEngine.ArcCmds.User.Talk;

#region HELP SHOW TALK HELP
public sealed class ShowTalkHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("SEt Dx COUnt - Sets the default number of displayed spots. Examples:");
    cmd.Tx.Msg.Add("    Set Dx Count 50");
    cmd.Tx.Msg.Add("    Set/Dx/Count 25");
    cmd.Tx.Msg.Add("    SE D Cou 10");

    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

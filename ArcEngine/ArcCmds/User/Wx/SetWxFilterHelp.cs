/*
 * Queues the SET WX FILTER usage text, including sample column filters, the NONE and ALL keywords
 * and pointers to further help, then publishes it to the requester. SetWxFilter's OnError calls
 * it, so this publish also delivers the error line.
 */
using ArcEngine.ArcCmds.Publish;
namespace ArcEngine.ArcCmds.User.Wx;

#region HELP SET WX FILTER
public sealed class SetWxFilterHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("Help Set WX Filter - Sets the WX filters. Examples:");
    cmd.Tx.Msg.Add("    Set Wx Filter SpotterCont=NA");
    cmd.Tx.Msg.Add("    Set Wx Filter SpotterCty=K");
    cmd.Tx.Msg.Add("    Set Wx Filter SpotterState=tx");
    
    cmd.Tx.Msg.Add("    SET WX FILTER NONE (or Not Weather); ALL matches all. Case does not matter.");
    cmd.Tx.Msg.Add("    Extensive filter help at https://cluster-docs.example");
    cmd.Tx.Msg.Add("    See also: SHOW/Wx/Options");
    cmd.Tx.Msg.Add("    (Type HElp/Wx for more options)");

    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

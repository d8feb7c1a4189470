/*
 * Queues the list of WX commands with a one-line description each, plus a hint to ask for
 * per-command help, and publishes it to the requester. The command's arguments are not read.
 */
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wx;
#region HELP WX
internal sealed class WxHelp:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("Help WX:");
    cmd.Tx.Msg.Add("    WX              - Send a local weather spot");
    cmd.Tx.Msg.Add("    WX FUll         - Send weather spot to all");
    cmd.Tx.Msg.Add("    SHow WX         - Display previous WX spots");
    cmd.Tx.Msg.Add("    SHow WX Options - Show the WX configuration options");
    cmd.Tx.Msg.Add("    SEt WX Count    - Set the default number of displayed WX spots");
    cmd.Tx.Msg.Add("    SEt WX Default  - Set WX options back to the default settings");
    cmd.Tx.Msg.Add("    SEt WX Filter   - Set the weather filter");
    cmd.Tx.Msg.Add("    SEt WX Mode     - Set the weather mode");
    
    cmd.Tx.Msg.Add("   SEt WX Output   - Set the type of output: Off, On");
    cmd.Tx.Msg.Add("   Type Help and command for more details.  Example: HELP SHow WX");

    // Nothing reaches the requester until Publisher.Process runs.
    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion

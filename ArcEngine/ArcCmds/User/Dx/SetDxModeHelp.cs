
/*
 * Sends the requester a fixed help reply. SetDxMode's OnError runs it after queuing its own error
 * line, so both leave in one Process call. The mode words listed must match the switch cases in
 * SetDxMode.
 */
namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>
  /// Help text listing the four modes SetDxMode accepts.
  /// </summary>
  public sealed class SetDxModeHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Set DX Mode - Select OPEN, FILTER, NEEDS or DEBUG:");
      cmd.Tx.Msg.Add("    SEt Dx Mode OPEN     - Deliver without the saved DX filter");
      cmd.Tx.Msg.Add("    SEt Dx Mode FILTER   - Apply the saved DX filter");
      cmd.Tx.Msg.Add("    SEt/Dx/Mode DEBUG    - Show filter decisions for diagnosis");
      cmd.Tx.Msg.Add("    SEt Dx Mode NEEDS    - Apply your configured station needs");
      cmd.Tx.Msg.Add("    See also: SHow/Dx/Options and help at https://cluster-help.example");
      cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
      Publish.Publisher publisher = new();
      publisher.Process(cmd);
    }

  }
}

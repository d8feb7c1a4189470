
/*
 * Sends the requester a fixed help reply for DX output settings and publishes it. SetDxOutput's
 * OnError calls it after queuing an error line, so both are sent together. The four values listed
 * must match SetDxOutput's switch cases.
 */
namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>
  /// Help text for the four output values SetDxOutput accepts.
  /// </summary>
  public sealed class SetDxOutputHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Set DX Output - Select OFF, ON, AR17 or XML. Examples:");
      cmd.Tx.Msg.Add("    SEt Dx Output Off");
      cmd.Tx.Msg.Add("    SEt/Dx/Output On");
      cmd.Tx.Msg.Add("    SEt Dx Output AR17");
      cmd.Tx.Msg.Add("    SEt Dx Output XML");
      cmd.Tx.Msg.Add("    OFF pauses delivery without changing your saved filter.");
      cmd.Tx.Msg.Add("    See also: SHow/Dx/Options and help at https://cluster-help.example");
      cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
      Publish.Publisher publisher = new();
      publisher.Process(cmd);
    }

  }
}

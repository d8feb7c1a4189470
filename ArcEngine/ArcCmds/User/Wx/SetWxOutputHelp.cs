using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wx;

/// <summary>
///     Provider for the set Wx output help reply command.
/// </summary>
public sealed class SetWxOutputHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        // Text only; this class changes no settings.
        cmd.Tx.Msg.Add("Help Set WX Output - Set the WX output: OFF and ON. Examples:");
        cmd.Tx.Msg.Add("    SEt WX Output Off");
        cmd.Tx.Msg.Add("    SEt/WX/Output On");
        cmd.Tx.Msg.Add("    See also: SHOW/WX/Options and help at https://cluster-help.example");
        cmd.Tx.Msg.Add("    (Type HElp/Wx for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}

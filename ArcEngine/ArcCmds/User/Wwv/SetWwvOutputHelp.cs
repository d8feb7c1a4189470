using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the set Wwv output help reply command.
/// </summary>
public sealed class SetWwvOutputHelp : IArcCmd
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
        cmd.Tx.Msg.Add("Help Set WWV Output - Set the WWV output: OFF and ON. Examples:");
        cmd.Tx.Msg.Add("    SEt WX Output Off");
        cmd.Tx.Msg.Add("    SEt/WX/Output On");
        cmd.Tx.Msg.Add("    See also: SHOW/WWV/Options and help at https://cluster-help.example");
        cmd.Tx.Msg.Add("    (Type HElp/WWv for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}

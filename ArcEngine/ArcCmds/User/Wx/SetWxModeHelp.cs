using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wx;

/// <summary>
///     Provider for the set WX mode help reply command.
/// </summary>
public sealed class SetWxModeHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        // Lists the three mode names. Keep them in step with the values the mode command accepts.
        cmd.Tx.Msg.Add("Help Set WX Mode - Set the WX filter mode to: OPEN, FILTER, DEBUG");
        cmd.Tx.Msg.Add("    SEt WX Mode OPEN (no filter)");
        cmd.Tx.Msg.Add("    SEt WX Mode FILTER (activate filter)");
        cmd.Tx.Msg.Add("    SEt/WX/Mode DEBUG (debug filter)");
        cmd.Tx.Msg.Add("    See also: SHOW/WX/Options and help at https://cluster-help.example");
        cmd.Tx.Msg.Add("    (Type HElp/Wx for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}

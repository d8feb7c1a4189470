using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the WWV help reply command.
/// </summary>
internal sealed class WwvHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Help WWV:");
        cmd.Tx.Msg.Add("    SHow WWv         - Display previous WWV spots");
        cmd.Tx.Msg.Add("    SHow WWv Options - Show the WWV configuration options");
        cmd.Tx.Msg.Add("    SEt WWv Count    - Set the default number of displayed spots");
        cmd.Tx.Msg.Add("    SEt WWv Default  - Set WWV options back to the default settings");
        cmd.Tx.Msg.Add("    SEt WWv Output   - Set the type of output: Off, On");
        // Points to the per-command help replies for details.
        cmd.Tx.Msg.Add("    Type Help and command for more details.  Example: HELP SHow WWv");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}

using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the show Wwv help reply command.
/// </summary>
public sealed class ShowWwvHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Help Show WWV - Display WWV spots. Examples:");
        cmd.Tx.Msg.Add("    SHow WWv");
        // The number limits how many spots are listed.
        cmd.Tx.Msg.Add("    show/wwv 10");
        cmd.Tx.Msg.Add("    See also: SHOW/WWV/Options");
        cmd.Tx.Msg.Add("    (Type HElp/WWv for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}

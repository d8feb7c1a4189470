using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wx;

/// <summary>
///     Provider for the show WX options help reply command.
/// </summary>
public sealed class ShowWxOptionsHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Help Show WX Options - Shows the WX configuration options. Examples:");
        cmd.Tx.Msg.Add("    SHow WX Options");
        cmd.Tx.Msg.Add("    show/wx/options");
        // Lists the aliases that lead to the same options display.
        cmd.Tx.Msg.Add("    SHOW WX COUNT/FILTER/MODE/OUTPUT are aliases of this display.");
        cmd.Tx.Msg.Add("    (Type HElp/Wx for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}

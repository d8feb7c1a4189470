namespace ArcEngine.ArcCmds.User.Wcy;

/// <summary>
///     Provider for the show hourly WCY help reply command.
/// </summary>
public sealed class ShowWcyHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The examples match the single-count and range forms that ShowWcy accepts.
        cmd.Tx.Msg.Add("Help Show WCY - Display hourly WCY reports. Examples:");
        cmd.Tx.Msg.Add("    SHow WCY");
        cmd.Tx.Msg.Add("    show/wcy 20");
        cmd.Tx.Msg.Add("    show/wcy 11-20");

        WcyReply.Send(cmd);
    }
}

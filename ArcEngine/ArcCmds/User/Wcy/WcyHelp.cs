namespace ArcEngine.ArcCmds.User.Wcy;

/// <summary>
///     Provider for the hourly WCY reply command.
/// </summary>
internal sealed class WcyHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // Overview of all WCY commands. Keep it in step with the command classes.
        cmd.Tx.Msg.Add("Help WCY:");
        cmd.Tx.Msg.Add("    SHow WCY             - Display previous hourly WCY reports");
        cmd.Tx.Msg.Add("    SHow WCY Options     - Show WCY configuration options");
        cmd.Tx.Msg.Add("    SEt WCY Count n      - Set the default history count");
        cmd.Tx.Msg.Add("    SEt WCY Output On|Off - Enable or disable live WCY reports");
        cmd.Tx.Msg.Add("    SEt WCY Default      - Restore WCY defaults");

        WcyReply.Send(cmd);
    }
}

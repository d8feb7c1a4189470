namespace ArcEngine.ArcCmds.User.Wcy;

/// <summary>
///     Provider for the set WCY default reply command.
/// </summary>
public sealed class SetWcyDefault : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // Replacing the whole object resets every WCY setting at once, not only count and output.
        cmd.Requester.Cfg.Wcy = new ArcShared.ArcCfg.WcyCfg();
        // Write the reset configuration back to the user cache.
        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
        cmd.Tx.Msg.Add("WCY configuration set to factory default settings.");
        // Echo the restored values so the user sees what the defaults are.
        ShowWcyOptions.AddOptions(cmd);
        WcyReply.Send(cmd);
    }
}

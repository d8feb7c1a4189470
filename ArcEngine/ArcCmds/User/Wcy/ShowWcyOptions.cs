using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Wcy;

/// <summary>
///     Provider for the show WCY options reply command.
/// </summary>
public sealed class ShowWcyOptions : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // Options takes no arguments, because the three tokens are the command itself.
        if (cmd.Rx.Split.Length != 3)
        {
            cmd.Tx.Msg.Add("Usage: SHOW/WCY/OPTIONS");
            WcyReply.Send(cmd);
            return;
        }

        AddOptions(cmd);
        WcyReply.Send(cmd);
    }

    /// <summary>
    /// Shared with SetWcyDefault so both commands show the same listing.
    /// </summary>
    internal static void AddOptions(NodeUserCmd cmd)
    {
        var cfg = WcyReply.Config(cmd);
        cmd.Tx.Msg.Add("WCY configuration options:");
        cmd.Tx.Msg.Add("   Count: " + cfg.NmbrSpots);
        // Any value other than Off is shown as ON.
        cmd.Tx.Msg.Add("   Output: " + (cfg.Output == OutputType.Off ? "OFF" : "ON"));
    }
}

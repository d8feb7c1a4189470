using System;
using System.Globalization;

namespace ArcEngine.ArcCmds.User.Wcy;

/// <summary>
///     Provider for the set WCY count reply command.
/// </summary>
public sealed class SetWcyCount : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // Exactly four tokens are required. NumberStyles.None rejects signs, spaces and
        // separators, so "-3" or "+5" get the usage text, and so does zero.
        if (cmd.Rx.Split.Length != 4 || !int.TryParse(cmd.Rx.Split[3], NumberStyles.None, CultureInfo.InvariantCulture,
                out var requestedCount) || requestedCount < 1)
        {
            cmd.Tx.Msg.Add("Usage: SET/WCY/COUNT 1-" +
                           cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrWcySpots.ToString());
            WcyReply.Send(cmd);
            return;
        }

        var maxCount = cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrWcySpots;
        // Values above the server maximum are clamped, not refused. For example, 500 with a
        // maximum of 100 stores 100.
        WcyReply.Config(cmd).NmbrSpots = Math.Min(requestedCount, maxCount);
        // Write the changed requester back to the user cache so the new count is kept.
        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
        cmd.Tx.Msg.Add("WCY count set to: " + WcyReply.Config(cmd).NmbrSpots);
        WcyReply.Send(cmd);
    }
}

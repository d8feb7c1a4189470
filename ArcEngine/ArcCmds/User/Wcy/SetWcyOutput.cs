using System;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Wcy;

/// <summary>
///     Provider for the set WCY output reply command.
/// </summary>
public sealed class SetWcyOutput : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // Only one argument after the three command tokens is accepted.
        if (cmd.Rx.Split.Length != 4)
        {
            cmd.Tx.Msg.Add("Usage: SET/WCY/OUTPUT ON|OFF");
            WcyReply.Send(cmd);
            return;
        }

        // Matching ignores case, so "on", "On" and "ON" are all accepted.
        var output = cmd.Rx.Split[3].ToUpperInvariant();
        if (output != "ON" && output != "OFF")
        {
            cmd.Tx.Msg.Add("Usage: SET/WCY/OUTPUT ON|OFF");
            WcyReply.Send(cmd);
            return;
        }

        WcyReply.Config(cmd).Output = output == "ON" ? OutputType.On : OutputType.Off;
        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
        // The echo uses the upper-cased form, so "on" is reported as "ON".
        cmd.Tx.Msg.Add("WCY output set to: " + output);
        WcyReply.Send(cmd);
    }
}

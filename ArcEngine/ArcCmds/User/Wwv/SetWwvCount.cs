/*
 * Sets how many WWV spots the requesting user receives. The fourth token of the command is read as
 * a number and capped at the server's maximum. The result is stored in the user's config, the user
 * cache is updated, and a reply is published to the requester. Wrong token counts, non-numeric
 * values and exceptions are sent to the help reply instead.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the set Wwv count reply command.
/// </summary>
public sealed class SetWwvCount : IArcCmd
{
    /// <summary>
    ///     Reports a command error and shows the help text.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    private static void OnError(NodeUserCmd cmd)
    {
        // The help command runs on the same cmd, so this error line goes out with its text.
        cmd.Tx.Msg.Add("Error processing Set WWV Count command: " + cmd.Rx.Msg);
        var replyObj = new SetWwvCountHelp();
        replyObj.Exec(cmd);
    }

    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        try
        {
            // The command must have exactly four tokens, and the count is the last one.
            if (cmd.Rx.Split.Length == 4)
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                if (UtilsNumeric.IsNumeric(cmd.Rx.Split[3]))
                {
                    // With a maximum of 50, an input of 80 is stored as 50.
                    if (Convert.ToInt32(cmd.Rx.Split[3]) > cmd.Requester.Om.ArcServerCfg.SpotProcessing
                            .MaxNmbrWwvSpots)
                    {
                        cmd.Requester.Cfg.Wwv.NmbrSpots =
                            cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrWwvSpots;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("WWV count set to the max limit of: " +
                                       cmd.Requester.Cfg.Wwv.NmbrSpots);
                    }
                    else
                    {
                        cmd.Requester.Cfg.Wwv.NmbrSpots = Convert.ToInt32(cmd.Rx.Split[3]);
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("WWV count set to: " + cmd.Requester.Cfg.Wwv.NmbrSpots);
                    }

                    // Publishing happens only on success, because error paths reply through the
                    // help command.
                    var publisher = new Publisher();
                    publisher.Process(cmd);
                }
                else
                {
                    OnError(cmd);
                }
            }
            else
            {
                OnError(cmd);
            }
        }
        catch (Exception)
        {
            // Any exception, such as Convert.ToInt32 overflowing on a very large number, falls
            // back to the help reply.
            OnError(cmd);
        }
    }
}

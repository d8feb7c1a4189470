using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the set Wwv output reply command.
/// </summary>
public sealed class SetWwvOutput : IArcCmd
{
    /// <summary>
    ///     Reports a command error and shows the help text.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    private static void OnError(NodeUserCmd cmd)
    {
        cmd.Tx.Msg.Add("Error processing Set WWV Output command: " + cmd.Rx.Msg);
        var replyObj = new SetWwvOutputHelp();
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
            if (cmd.Rx.Split.Length == 4)
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                var publisher = new Publisher();
                switch (cmd.Rx.Split[3].ToUpper())
                {
                    case "OFF":
                        cmd.Requester.Cfg.Wwv.Output = OutputType.Off;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("WWV output set to: OFF");
                        publisher.Process(cmd);
                        break;
                    case "ON":
                        cmd.Requester.Cfg.Wwv.Output = OutputType.On;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("WWV output set to: ON");
                        publisher.Process(cmd);
                        break;
                    default:
                        OnError(cmd);
                        break;
                }
            }
            else
                OnError(cmd);
        }
        catch (Exception)
        {
            OnError(cmd);
        }
    }
}

using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Wx;

/// <summary>
///     Provider for the set WX mode reply command.
/// </summary>
public sealed class SetWxMode : IArcCmd
{
    /// <summary>
    ///     Reports a command error and shows the help text.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    private static void OnError(NodeUserCmd cmd)
    {
        cmd.Tx.Msg.Add("Error processing Set Wx Mode command: " + cmd.Rx.Msg);
        var replyObj = new SetWxModeHelp();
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
            cmd.Tx.DistroType = DistroType.ToRequester;

            var publisher = new Publisher();
            if (cmd.Rx.Split.Length == 4)
                switch (cmd.Rx.Split[3].ToUpper())
                {
                    case "OPEN":
                        cmd.Requester.Cfg.Wx.Mode = ModeType.Open;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("WX mode set to: OPEN");
                        publisher.Process(cmd);
                        break;
                    case "FILTER":
                        cmd.Requester.Cfg.Wx.Mode = ModeType.Filter;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("WX mode set to: FILTER");
                        publisher.Process(cmd);
                        break;
                    case "DEBUG":
                        cmd.Requester.Cfg.Wx.Mode = ModeType.Debug;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("WX mode set to: DEBUG");
                        publisher.Process(cmd);
                        break;
                    default:
                        OnError(cmd);
                        break;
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

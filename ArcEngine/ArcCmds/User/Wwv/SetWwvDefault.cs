using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the set Wwv default reply command.
/// </summary>
public sealed class SetWwvDefault : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Requester.Cfg.Wwv.Output = OutputType.On;
        cmd.Requester.Cfg.Wwv.NmbrSpots = 10;
        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
        cmd.Tx.Msg.Add("WWV configuration set to factory default settings.");

        //Get user's WWV options; the options display publishes the reply
        var replyObj = new ShowWwvOptions();
        replyObj.Exec(cmd);
    }
}

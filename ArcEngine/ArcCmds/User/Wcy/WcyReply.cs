/*
 * WCY commands share these: Send publishes replies to the requester alone; Config creates missing
 * WCY settings before returning them.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Wcy;

internal static class WcyReply
{
    internal static void Send(NodeUserCmd cmd)
    {
        cmd.Tx.DistroType = DistroType.ToRequester;
        new Publisher().Process(cmd);
    }

    internal static WcyCfg Config(NodeUserCmd cmd)
    {
        cmd.Requester.Cfg.Wcy ??= new WcyCfg();
        return cmd.Requester.Cfg.Wcy;
    }
}

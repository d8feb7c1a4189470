/*
 * Replies to the requester with one line holding UtilsPerformance.GetAppPerformance's summary,
 * prefixed by "Performance - ", and then publishes it.
 */
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowPerformance : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("   Performance - " + UtilsPerformance.GetAppPerformance());
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }
    }
}

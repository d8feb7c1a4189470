/*
 * Answers a help request for the full weather announcement by adding three help lines to the
 * outgoing message and publishing it to the requester alone.
 */
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.AnnWx
{
    public sealed class WxFullHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;

            cmd.Tx.Msg.Add("Help WX Full - Make a weather announcement to the network. Examples:");
            cmd.Tx.Msg.Add("    WX FUll Snowing here");
            cmd.Tx.Msg.Add("    WX/FUll Tornado alert in Travis county");

            var publish = new Publisher();
            publish.Process(cmd);
        }
    }
}

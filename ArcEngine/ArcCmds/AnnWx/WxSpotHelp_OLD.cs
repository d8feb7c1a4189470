/*
 * Lists the two weather announcement forms, local WX and WX/Full, with a pointer to per-command
 * help, and publishes those four lines only to the requester.
 */
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.AnnWx
{
    sealed class WxSpotHelp_OLD : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;

            cmd.Tx.Msg.Add("Weather - Announce weather, display weather or set weather options");
            cmd.Tx.Msg.Add("   WX        - Announce local weather EX: WX Snowing here");
            cmd.Tx.Msg.Add("   WX/Full   - Announce weather to all EX: WX/F Tornado alert for South Texas");
            cmd.Tx.Msg.Add("   (Type HELP and command for more details,  EX: HELP Weather)");

            var publish = new Publisher();
            publish.Process(cmd);
        }
    }
}

/*
 * Answers a help request for the full announce command by writing a usage line and two examples
 * into a reply meant only for the requester.
 */
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using log4net;
using static System.Reflection.MethodBase;

namespace ArcEngine.ArcCmds.AnnWx
{
    public sealed class AnnFullHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            // The two examples show the spaced and the slashed forms of the command.
            cmd.Tx.Msg.Add("Help Announce Full - Send an announcement to the network. Examples:");
            cmd.Tx.Msg.Add("    Announce Full Big pileup on 7.003");
            cmd.Tx.Msg.Add("    Announce/Full Any info on VK0HI?");

            // Unlike AnnSpotHelp this publishes itself, so callers must not publish again.
            var p = new Publisher();
            p.Process(cmd);
        }
    }
}

/*
 * Writes a short summary of the announce command and its local and full forms into the reply,
 * addresses it to the requester, and returns the same command object without publishing it.
 */
using System.Reflection;
using log4net;
using static System.Reflection.MethodBase;

namespace ArcEngine.ArcCmds.AnnWx
{
    sealed class AnnSpotHelp
    {
        /// <summary>
        /// Help goes only to the requester; the caller decides whether to publish it.
        /// </summary>
        public NodeUserCmd Process(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Announce - Send an announcement, display announcements or set ann options");
            cmd.Tx.Msg.Add("   Announce        - Send a local announcement Ex: Ann Big pileup on 1.825");
            cmd.Tx.Msg.Add("   Announce/Full   - Send an announcement to all Ex: A/F DX0DX QSL route?");
            // Points the user to the more detailed help for each command.
            cmd.Tx.Msg.Add("   (Type HELP and command for more details,  Ex: HELP Announce)");

            return cmd;
        }
    }
    
}

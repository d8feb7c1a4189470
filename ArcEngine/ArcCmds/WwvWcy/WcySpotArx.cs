using System.Reflection;
using ArcShared.ExtensionMethods;
using log4net;

namespace ArcEngine.ArcCmds.WwvWcy
{
    /// <summary>
    /// A WCY report received from an ARC6 node as WELVONEX_Node_Wcy or ARC_Node_Wcy.
    /// </summary>
    public sealed class WcySpotArx : WcySpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            // Every field comes from the node payload; the route then gains this node.
            ReportCmd.Exec(cmd, _log, () => Wcy.DeserializeNode(cmd.Rx.Msg), ProcessSpot, () => Wcy.IsDupe);
        }
    }
}

using System.Reflection;
using ArcShared.ExtensionMethods;
using log4net;

namespace ArcEngine.ArcCmds.WwvWcy
{
    /// <summary>
    /// A WWV report received from an ARC6 node as WELVONEX_Node_Wwv or ARC_Node_Wwv.
    /// </summary>
    public sealed class WwvSpotArx : WwvSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            // Every field comes from the node payload; the route then gains this node.
            ReportCmd.Exec(cmd, _log, () => Wwv.DeserializeNode(cmd.Rx.Msg), ProcessSpot, () => IsDupe);
        }
    }
}

using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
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
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // Every field comes from the node payload; the route then gains this node.
                Wwv.DeserializeNode(cmd.Rx.Msg);
                var good = ProcessSpot(cmd);
                pt.Stop();

                if (good)
                {
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                    new Publisher().Process(cmd);
                }
                else if (!IsDupe)
                {
                    _log.Warn(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Parsing exception - " + cmd.Rx.Msg + " - " + ex.Message);
            }
        }
    }
}

using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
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
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // Every field comes from the node payload; the route then gains this node.
                Wcy.DeserializeNode(cmd.Rx.Msg);
                var good = ProcessSpot(cmd);
                pt.Stop();

                if (good)
                {
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                    new Publisher().Process(cmd);
                }
                else if (!Wcy.IsDupe)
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

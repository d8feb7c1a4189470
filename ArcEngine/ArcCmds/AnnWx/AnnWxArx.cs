/*
 * Handles an announcement or weather message from another node by loading the spot from its
 * payload and running the base class's shared checks while timing them. Accepted messages are
 * logged and published. Rejections are logged as warnings, except dupes when dupe logging is off
 * in the server config. Any exception is logged with the raw message, and nothing is published.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;
using ArcShared.ExtensionMethods;
using static System.Reflection.MethodBase;

namespace ArcEngine.ArcCmds.AnnWx
{
    public sealed class AnnWxArx : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // Every field, including the WX flag, comes from the node payload; like PC12, the
                // message goes on to every connection.
                AnnWx.DeserializeNode(cmd.Rx.Msg);
                cmd.Tx.DistroType = DistroType.ToAll;
                var good = ProcessSpot(cmd);
                pt.Stop();

                if (good)
                {
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                    var p = new Publisher();
                    p.Process(cmd);
                }
                else if (!AnnWx.IsDupe || cmd.Requester.Om.ArcServerCfg.AppLog.LogAnnWxDupes)
                {
                    // On rejection, Msg[0] holds the reason line added by the base class.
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

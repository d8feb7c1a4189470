/*
 * Loads a weather announcement received as a serialized message into the inherited AnnWx object.
 * It stamps the announcement with this node, the requester's route and the current UTC time, then
 * passes it to the inherited ProcessSpot. An accepted announcement is logged and published to
 * users or to everyone. A rejected one is logged as a warning, unless it is a duplicate and the
 * configuration leaves duplicate logging off.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.AnnWx
{
    public sealed class AnnWxSpotClient : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log =
                      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var _precisionTimer = new PrecisionTimer();
                _precisionTimer.Start();

                // Load the AnnWx class
                AnnWx.DeserializeClientSpot(cmd.Rx.Msg);

                // Update node
                AnnWx.SpotterNode = cmd.Requester.Om.ThisNode.Call;
                // Update Route
                AnnWx.Route = cmd.Requester.Call + "[" +
                               cmd.Requester.Io.EndPoint + "]";
                // Update DTS
                AnnWx.Dts = DateTime.UtcNow;

                // If "To" is "All" it goes global
                if (AnnWx.To == "All")
                    cmd.Tx.DistroType = DistroType.ToAll;
                else
                    cmd.Tx.DistroType = DistroType.ToUsers;

                // This runs after the distribution type is chosen, so an incoming message
                // addressed to All still goes to everyone even though its To field is rewritten to
                // WX here.
                if (AnnWx.WxFlag == "1")
                    AnnWx.To = "WX";

                // Process spot
                var sucess = ProcessSpot(cmd);
                _precisionTimer.Stop();

                if (sucess)
                {
                    _log.Info(_precisionTimer +
                                cmd.Requester.Call + "->" +
                                cmd.Tx.Msg[0]);
                    var publisher = new Publisher();
                    publisher.Process(cmd);
                }
                else
                {
                    // do not log duplicate weather alert announcements, they ary hourly approx
                    if (!AnnWx.IsDupe ||
                        cmd.Requester.Om.ArcServerCfg.AppLog.LogAnnWxDupes)
                        _log.Warn(_precisionTimer +
                                cmd.Requester.Call + "->" +
                                cmd.Tx.Msg[0]);
                }
            }
            catch (Exception e)
            {
                // Any failure here, including a message that does not deserialize, only logs a
                // warning; nothing is published and no reply is added.
                _log.Warn("Parsing exception - " + cmd.Rx.Msg + " - " + e.Message);
            }
        }
    }
}

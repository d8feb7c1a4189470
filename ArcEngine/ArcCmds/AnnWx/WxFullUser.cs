/*
 * Handles a user's weather announcement meant for the whole network. It fills the inherited AnnWx
 * object from the requesting user and the command text, marks it as weather addressed to WX, and
 * passes it to ProcessSpot. An accepted announcement is logged and published to all. A rejected
 * one is logged unless it is a duplicate with duplicate logging off. A command that is too short,
 * or any exception, goes to OnError, which returns an error line and the full weather help to the
 * requester.
 */
using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.AnnWx
{
    sealed class WxFullUser : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log =
                      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var precisionTimer = new PrecisionTimer();
                precisionTimer.Start();

                // Three or more tokens are required. With the help example "WX FUll Snowing here"
                // the length is four and the announcement goes ahead, while "WX FUll" alone gives
                // two and goes to OnError.
                if (cmd.Rx.Split.Length > 2)
                {
                    cmd.Tx.DistroType = DistroType.ToAll;

                    AnnWx.SysopFlag = " ";
                    AnnWx.WxFlag = "1";
                    // Update origin id
                    AnnWx.Spotter = cmd.Requester.Call;
                    // Update node
                    AnnWx.SpotterNode = cmd.Requester.Om.ThisNode.Call;
                    // Update Route
                    AnnWx.Route = cmd.Requester.Call + "[" +
                                   cmd.Requester.Io.EndPoint + "]";
                    // Update DTS
                    AnnWx.Dts = DateTime.UtcNow;
                    // update msg
                    AnnWx.Msg = cmd.Rx.GetMsgEnd(2);
                    AnnWx.To = "WX";

                    // Process spot
                    var success = ProcessSpot(cmd);
                    precisionTimer.Stop();

                    if (success)
                    {
                        _log.Info(precisionTimer +
                                     cmd.Requester.Call + "->" +
                                     cmd.Tx.Msg[0]);
                        var publisher = new Publisher();
                        publisher.Process(cmd);
                    }
                    else
                    {
                        if (!AnnWx.IsDupe ||
                            cmd.Requester.Om.ArcServerCfg.AppLog.LogAnnWxDupes)
                            _log.Warn(precisionTimer +
                                     cmd.Requester.Call + "->" +
                                     cmd.Tx.Msg[0]);
                    }
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch (Exception ex)
            {
                // The log keeps only the requester's call and the exception, leaving out the
                // received text.
                _log.Error("Full weather report failed: call=" +
                           (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) +
                           "; payload omitted.", ex);
                OnError(cmd);
            }
        }

        /// <summary>
        /// The error line is added first, then WxFullHelp appends its help lines, switches the
        /// distribution to the requester only and publishes, so the error and the help go out
        /// together.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Weather full command: " + cmd.Rx.Msg);
            var helpCmd = new WxFullHelp();
            helpCmd.Exec(cmd);
        }
    }
}

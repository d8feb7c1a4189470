/*
 * Handles a user's announce-to-all command. With enough arguments it fills the AnnWx spot from the
 * requester, runs the base class ProcessSpot checks, and passes only accepted spots to the
 * Publisher. Otherwise it replies with an error line and the AnnFullHelp text. Rejected spots are
 * logged as warnings, but duplicates are logged only when the AppLog LogAnnWxDupes setting is on.
 */
using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using static System.Reflection.MethodBase;

namespace ArcEngine.ArcCmds.AnnWx
{
    sealed class AnnFullUser : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Announce full command: " + cmd.Rx.Msg);
            var h = new AnnFullHelp();
            h.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // More than two tokens are needed, and the announcement text is whatever
                // GetMsgEnd(2) returns.
                if (cmd.Rx.Split.Length > 2)
                {
                    //user - initiated announcement.
                    cmd.Tx.DistroType = DistroType.ToAll;
                    AnnWx.SysopFlag = " ";
                    AnnWx.WxFlag = "0";
                    AnnWx.Spotter = cmd.Requester.Call;
                    AnnWx.SpotterNode = cmd.Requester.Om.ThisNode.Call;
                    // ProcessSpot later puts this node's call and a dot in front, giving a route
                    // such as NODE.CALL[endpoint].
                    AnnWx.Route = cmd.Requester.Call + "[" + cmd.Requester.Io.EndPoint + "]";
                    AnnWx.Dts = DateTime.UtcNow;
                    AnnWx.Msg = cmd.Rx.GetMsgEnd(2);
                    AnnWx.To = "All";
    
                    var good = ProcessSpot(cmd);
                    pt.Stop();

                    if (good)
                    {
                        // ProcessSpot adds the user line to Tx.Msg on both accept and reject, so
                        // when Tx.Msg starts empty, Msg[0] is that line. The timer's text leads
                        // each log entry.
                        _log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                        var p = new Publisher();
                        p.Process(cmd);
                    }
                    else if (!AnnWx.IsDupe || cmd.Requester.Om.ArcServerCfg.AppLog.LogAnnWxDupes)
                    {
                        _log.Warn(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);    
                    }    
                    return;
                }
                
                OnError(cmd);
            }
            catch (Exception ex)
            {
                _log.Error("Full announcement failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) + "; payload omitted.", ex);
                OnError(cmd);
            }
        }        
    }
}

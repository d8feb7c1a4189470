/*
 * Handles a user's local announcement. A bare command shows AnnHelp, while any text is sent only
 * to local users (DistroType.ToUsers) with To set to "Local". The spot goes through the base class
 * ProcessSpot validation and dupe check, and only accepted spots reach the Publisher. Rejected
 * spots are logged as warnings, except dupes when dupe logging is off.
 */
using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using static System.Reflection.MethodBase;

namespace ArcEngine.ArcCmds.AnnWx 
{
    sealed class AnnLocalUser : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Announce local command: " + cmd.Rx.Msg);
            var h = new AnnSpotHelp();
            h.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // A single token means no text was given, so the general announce help is shown
                // instead of an error.
                if (cmd.Rx.Split.Length == 1)
                {
                    var h = new User.Ann.AnnHelp();
                    h.Exec(cmd);
                    return;
                }
                
                // Any further token counts as message text, which comes from GetMsgEnd(1), one
                // token earlier than in the full-announce form.
                if (cmd.Rx.Split.Length > 1)
                {
                    cmd.Tx.DistroType = DistroType.ToUsers;
                    AnnWx.SysopFlag = " ";
                    AnnWx.WxFlag = "0";
                    AnnWx.Spotter = cmd.Requester.Call;
                    AnnWx.SpotterNode = cmd.Requester.Om.ThisNode.Call;
                    AnnWx.Route = cmd.Requester.Call + "[" + cmd.Requester.Io.EndPoint + "]";
                    AnnWx.Dts = DateTime.UtcNow;
                    AnnWx.Msg = cmd.Rx.GetMsgEnd(1);
                    AnnWx.To = "Local";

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
                        _log.Warn(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);    
                    }    
                    return;
                }

                // Reached only when Split is empty; OnError adds an error line and the AnnSpotHelp
                // text.
                OnError(cmd);
            }
            catch (Exception ex)
            {
                _log.Error("Local announcement failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) + "; payload omitted.", ex);
                OnError(cmd);
            }
        }        
    }
}

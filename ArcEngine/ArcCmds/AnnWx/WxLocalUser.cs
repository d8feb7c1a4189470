/*
 * Handles a user's local weather announcement. A bare WX command returns the weather help. WX
 * followed by text fills the inherited AnnWx object from the requester, marks it as weather
 * addressed to WX, and sends it through ProcessSpot for distribution to users. Accepted
 * announcements are logged and published; rejected ones are logged unless they are duplicates and
 * duplicate logging is off. Exceptions, and a command with no tokens, go to OnError, which replies
 * with an error line and the nested local help.
 */
using ArcShared.ArcUtils;
using ArcShared;
using log4net;
using System.Reflection;
using System;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.AnnWx
{
    sealed class WxLocalUser : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log =
                      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var precisionTimer = new PrecisionTimer();
                precisionTimer.Start();

                // If only WX, provide help
                if (cmd.Rx.Split.Length == 1)
                {
                    // A single token means the command alone, so the general weather help from the
                    // User.Wx namespace answers instead of the local help below.
                    var helpCmd = new ArcCmds.User.Wx.WxHelp();
                    helpCmd.Exec(cmd);
                }

                // wx announcement
                else if (cmd.Rx.Split.Length > 1)
                {
                    // Local announcements go to users rather than to everyone, and the text is
                    // taken from index 1, where the full weather command uses ToAll and index 2.
                    cmd.Tx.DistroType = DistroType.ToUsers;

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
                    AnnWx.Msg = cmd.Rx.GetMsgEnd(1);
                    AnnWx.To = "WX";

                    // Process wx; either dupe or accepted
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
                        // do not log duplicate weather alert announcements, they ary hourly approx
                        if (!AnnWx.IsDupe ||
                            cmd.Requester.Om.ArcServerCfg.AppLog.LogAnnWxDupes)
                            _log.Warn(precisionTimer +
                                        cmd.Requester.Call + "->" +
                                        cmd.Tx.Msg[0]);
                    }
                }
                else
                {
                    // Reached only when the split has no tokens, since the two branches above
                    // cover a length of one and of more than one.
                    OnError(cmd);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Local weather report failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) + "; payload omitted.", ex);
                OnError(cmd);
            }
        }

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Weather local command: " + cmd.Rx.Msg);
            var helpCmd = new WxLocalHelp();
            helpCmd.Exec(cmd);
        }

        /// <summary>
        /// Sets the distribution to the requester alone, so any earlier choice of users is replaced
        /// before its two examples are published.
        /// </summary>
        public sealed class WxLocalHelp : IArcCmd
        {
            public void Exec(NodeUserCmd cmd)
            {
                cmd.Tx.DistroType = DistroType.ToRequester;

                cmd.Tx.Msg.Add("Help WX - Make a local weather announcement. Examples:");
                cmd.Tx.Msg.Add("    WX Snowing here");
                cmd.Tx.Msg.Add("    WX Tornado alert in Travis county");

                var publish = new Publisher();
                publish.Process(cmd);
            }
        }
    }
}

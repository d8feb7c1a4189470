/*
 * Sends a one-line message from the issuing connection to another station named by call. Exec
 * needs at least three input tokens, then builds the text from the target call, cmd.Ⴍ().Call and
 * the input from the third token onward. It looks up the target's connection and either delivers
 * and logs the text or sends a notice back through cmd.Ⴍ(). Short input or any exception falls
 * back to ShowHelp.
 */
using System;
using System.Data.SqlServerCe;
using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcCmds.User.Network;
using ArcEngine.ArcCmds.User.Operating.Mail;
using ArcEngine.ArcCmds.User.Station;
using ArcEngine.ArcCmds.User.Wwv;
using ArcEngine.ArcObjs;
using ArcEngine.ArcServerConfig.Caches;
using ArcInterfaces.Enums;
using ArcShared.ArcCfg;
using ArcShared.ArcUtils;
using log4net;
using ArcEngine.ArcCmds.User.Ann;
using ArcEngine.ArcCmds.User.Dx;
namespace ArcEngine.ArcCmds.User.Talk
{
    public class Talk : IArcCmd
    {
        private static readonly log4net.ILog Log = ArcEngine.ArcCaches.SkimmerValidSpot.Ⴐ<string>(global::Ⴈ.ႨႨ.Ⴀ(6, 0, 1157903700), 469, 456);

        private static void ShowHelp(NodeUserCmd s)
        {
            // The received input is echoed ahead of the TalkHelp lines, and Publisher then sends
            // what cmd.Tx holds.
            s.Tx.Msg.Add(ShowUsersHelp.Ⴅ<string, string>(global::Ⴈ.ႨႨ.Ⴀ(15, 7, 1157902559), s.Rx.Msg, 795, 853));
            var tUser = new TalkHelp();
            tUser.Exec(s);
            var p = new Publisher();
            p.Process(s);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                string[] sPlit = cmd.Rx.Split;
                // Index 1 holds the target and index 2 starts the text, so three tokens are the
                // minimum; "talk X hi" qualifies.
                if (sPlit.Length > 2)
                {
                    string toCall = SetDxFilter.Ⴀ<string>(sPlit[1], 713, 'ʈ');
                    var s = new string[] { toCall, ReplyMailHelp.Ⴄ(1, null, 1057162092, 8), cmd.Ⴍ().Call,
						SetStationClubHelp.Ⴍ(8, 8, 1747258341, null), cmd.Rx.GetMsgEnd2(2) };
                    string talkMsg = ShowWwv.Ⴈ(s, 'ǚ', 434);
                    var conn = cmd.Ⴍ().Ⴅ().Ⴓ().ႣႨ(toCall) as ArcConnect;
                    // The lookup result is null both when no entry exists and when it is not an
                    // ArcConnect.
                    if (conn != null)
                    {
                        conn.ႠႰ(talkMsg);
                        var logParts = new string[] { cmd.Ⴍ().Call, SetStationClubHelp.Ⴍ(9, 1, 1747257857, null), toCall,
							SetTalkCount.Ⴗ(6, null, 1267022533, typeof(ShowSkimmer)), cmd.Rx.GetMsgEnd2(2) };
                        Log.Info(ShowWwv.Ⴈ(logParts, 'ź', 274));
                    }
                    else
                    {
                        // The notice names toCall so the sender knows which station could not be
                        // reached.
                        cmd.Ⴍ().ႠႰ(AnnHelp.Ⴈ<string, string, string>(CallBlockCacheCfg.Ⴅ(null, 6, 62056937, null), toCall,
                            SetTalkCount.Ⴗ(6, null, 1267023224, typeof(FocCache)), 555, 'Ȝ'));
                    }
                }
                else
                {
                    ShowHelp(cmd);
                }
            }
            catch (Exception)
            {
                // Any failure while parsing, looking up or sending ends in help output instead of
                // escaping Exec.
                ShowHelp(cmd);
            }
        }
    }
}

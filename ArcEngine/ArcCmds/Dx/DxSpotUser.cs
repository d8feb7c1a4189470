/*
 * Handles a user-typed DX spot. It parses frequency, call and optional comment from the command
 * text, then stamps spotter, time, node and route and runs the base class ProcessSpot. After that
 * it always hands the command to the Publisher. A bare dx shows help, and a failed parse or an
 * exception gives an error line plus help. A command starting with dxtest sets IsEchoRequestOnly,
 * which also decides which help OnError shows.
 */
using System;
using System.Globalization;
using ArcInterfaces.Spots;
using ArcShared.ArcCfg;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;
using log4net;
using System.Reflection;
using static System.Reflection.MethodBase;
using ArcInterfaces;

namespace ArcEngine.ArcCmds.Dx
{
    public class DxSpotUser : DxSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);

        private void OnError(NodeUserCmd cmd)
        {
            // Exec sets IsEchoRequestOnly before parsing, so the help shown matches the command
            // typed.
            if (IsEchoRequestOnly)
            {
                cmd.Tx.Msg.Add("Error processing DxTest command: " + cmd.Rx.Msg);
                var h = new DxTestHelp();
                h.Exec(cmd);   
            }
            else
            {
                cmd.Tx.Msg.Add("Error processing Dx command: " + cmd.Rx.Msg);
                var h = new DxSpotUserHelp();
                h.Exec(cmd);
            }
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                if (System.Threading.Thread.CurrentThread.Name == null)
                    System.Threading.Thread.CurrentThread.Name = "DxSpotUser";

                var p = new Publish.Publisher();

                if (cmd.Rx.Msg.ToLower().StartsWith("dxtest"))
                    IsEchoRequestOnly = true;

                if (cmd.Rx.Msg.Trim().ToLower() == "dx")
                {
                    var h = new User.Dx.DxHelp();
                    h.Exec(cmd);
                    return;
                }

                if (!ParseUserDxCmd(cmd.Rx.Msg))
                {
                    OnError(cmd);
                    return;
                }

                Dx.Spotter = cmd.Requester.Call;
                Date = DateTime.UtcNow.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                Time = DateTime.UtcNow.ToString("HHmm", CultureInfo.InvariantCulture);
                // Dts is rebuilt from the formatted strings, so it keeps only whole minutes; a
                // Time of 0930 becomes 09:30 on that date.
                Dx.Dts = Convert.ToDateTime(Date + " " + Time.Substring(0, 2) + ":" + Time.Substring(2),
                    CultureInfo.InvariantCulture);
                Dx.SpotterNode = cmd.Requester.Om.ThisNode.Call;
                Dx.Route = cmd.Requester.Call + "[" + cmd.Requester.Io.EndPoint + "]";
                cmd.Tx.MsgType = MsgType.Dx;

                ProcessSpot(cmd);

                // Publishing runs without checking any result from ProcessSpot.
                p.Process(cmd);
            }
            catch (Exception ex)
            {
                _log.Error("DX user spot failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) + "; payload omitted.", ex);
                OnError(cmd);
            }
        }

        private bool ParseUserDxCmd(string msg)
        {
            // Splitting on single spaces keeps empty tokens, so doubled spaces shift the fields.
            var splts = msg.Split(' ');

            if (splts.GetLength(0) > 2)
            {
                var s1 = splts[1];
                var s2 = splts[2];

                // if there's a comment add it
                if (splts.GetLength(0) > 3)
                {
                    // The comment is everything after the first occurrence of the second field,
                    // trimmed. With three tokens or fewer, Dx.Comment is left as it was.
                    var idx = msg.IndexOf(s2);
                    Dx.Comment = idx > -1 ? msg.Substring(idx + s2.Length).Trim() : string.Empty;
                }

                // Either order is accepted: dx 14025.0 K1ABC up 2 and dx k1abc 14025.0 both give
                // call K1ABC at 14025. If the first field is a number it is taken as the
                // frequency, and if neither field is a number the parse fails.
                if (s1.IsFloat())
                {
                    Dx.Freq = Convert.ToSingle(s1, CultureInfo.InvariantCulture);
                    Dx.Call = s2.ToUpperInvariant();
                    return true;
                }
                
                if (s2.IsFloat())
                {
                    Dx.Freq = Convert.ToSingle(s2, CultureInfo.InvariantCulture);
                    Dx.Call = s1.ToUpperInvariant();
                    return true;
                }
            }

            return false;
        }        
    }
}

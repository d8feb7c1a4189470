/*
 * Looks up QSL details for one call through the generated qslinfo SOAP client and relays each
 * non-empty reply line to the requester, indented by three spaces. The command must have exactly
 * three tokens; otherwise OnError adds an error line and the help text. Any exception, from the
 * service call or elsewhere, is logged as a warning and reported with one added reply line.
 */
using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowQslInfoHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("help Show Qsl Info - Looks up QSL information from http://www.qslinfo.de  Ex:");
            cmd.Tx.Msg.Add("    SHow Qslinfo K1ABC");
            cmd.Tx.Msg.Add("    SHow/Qslinfo N0CALL");
            cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");
            var pc = new Publisher();
            pc.Process(cmd);
        }
    }

    public sealed class ShowQslInfo : IArcCmd
    {
        /// <summary>
        /// One logger per class, named after the declaring type found by reflection.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show QSL command: " + cmd.Rx.Msg);
            var help = new ShowQslInfoHelp();
            help.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                if (cmd.Rx.Split.Length == 3)
                {
                    string call = cmd.Rx.Split[2].ToUpper();
                    // Identifies the requester to the service in the form "AR-Cluster <version>
                    // <user call>@<node call>".
                    string msg = "AR-Cluster " + UtilsVersion.VeryShortVersion + " " + cmd.Requester.Call + "@" + cmd.Requester.Om.ThisNode.Call;
                    var svc = new QslInfo.qslinfoSoapClient();
                    string qslInfo = svc.qslinfo(call, msg);
                    if (qslInfo.Length > 0)
                    {
                        // Splits on '\n' only, so a reply using "\r\n" keeps a trailing carriage
                        // return on each line. Empty pieces, such as the one after a final
                        // newline, are dropped.
                        string[] arr = qslInfo.Split('\n');
                        foreach (string s in arr)
                        {
                            if (s.Length > 0)
                            {
                                cmd.Tx.Msg.Add("   " + s);

                            }
                        }

                    }
                    var publish = new Publisher();
                    publish.Process(cmd);
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch (Exception ex)
            {
                cmd.Tx.Msg.Add("Show QSL exception calling http://www.qslinfo.de");
                _log.Warn("Show QSL exception calling http://www.qslinfo.de - " + ex.Message);
            }
        }
    }
}

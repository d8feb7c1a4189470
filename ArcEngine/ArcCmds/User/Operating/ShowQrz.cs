/*
 * Looks up a callsign on the QRZ lookup web page and replies to the requester with description
 * lines taken from that page. Exec needs a three-token request. It loads the page with
 * HtmlAgilityPack and finds the first selected node whose HTML holds a description marker. It cuts
 * out the text between that marker's content attribute and the first ": ", adds each line as a
 * message, and publishes. A wrong token count or any exception goes to HandleHelpError, which adds
 * an error line, runs ShowContestStationHelp and publishes.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcCmds.User.Station;
using ArcEngine.ArcIo.Arc4.V4NodeParser;
using ArcEngine.ArcServerConfig.Caches;
using HtmlAgilityPack;
using log4net;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowQrz : IArcCmd
    {
        private static void HandleHelpError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Request Processing Error.  Check callsign: " + cmd.Rx.Msg);
            var showContestStationHelp = new ShowContestStationHelp();
            showContestStationHelp.Exec(cmd);
            var pub = new Publisher();
            pub.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            bool queryError = false;

            try
            {
                // The request must split into exactly three tokens, and the third token is the
                // callsign to look up.
                if (3 == cmd.Rx.Split.Length)
                    try
                    {
                        cmd.Tx.DistroType = DistroType.ToRequester;
                        cmd.Tx.Msg.Add("Processing QRZ Request...");
                        var web = new HtmlWeb();
                        var document = web.Load("http://www.qrz.com/lookup/" + cmd.Rx.Split[2]);

                        var navNodes = document.DocumentNode.SelectNodes(AnnCacheCfg.Ⴐ("Ṩಅฯᢃᤗ稝睫碓䒰䚩㪳㶩걛꿠",'ᾧ',7219));

                        foreach (var n in navNodes)
                        {
                            if (n.InnerHtml.Contains("plan name=\"description\""))
                            {
                                int start = n.InnerHtml.IndexOf("name\" content=\"");
                                int end = n.InnerHtml.IndexOf(": ");

                                // IndexOf returns -1 when a marker is absent, so both markers must
                                // be found before anything is cut.
                                if ((start > 0) && (end > 0))
                                {
                                    queryError = true;
                                    // Skips 28 characters past start. For example, start 10 and
                                    // end 60 give the text from index 38 with length 22.
                                    var val = n.InnerHtml.Substring(start + 28, end - start - 28);
                                    val = val.Replace("\r", string.Empty);
                                    // Carriage returns are removed first, so CRLF and LF breaks
                                    // both split into lines without a trailing '\r'.
                                    var valList = val.Split('\n');
                                    foreach (var valItem in valList)
                                        cmd.Tx.Msg.Add(AnnCacheCfg.Ⴐ("㎯", valItem));
                                    // Only the first matching node is used.
                                    break;
                                }

                            }
                        }
                        // queryError is set only once a description was extracted, so this line is
                        // added only when nothing was found.
                        if (!queryError)
                            cmd.Tx.Msg.Add("Error Gathering Information on this callsign.");
                        var pub = new Publisher();
                        pub.Process(cmd);
                    }
                    catch (Exception)
                    {
                        HandleHelpError(cmd);
                    }
                else
                    HandleHelpError(cmd);
            }
            catch (Exception)
            {
                HandleHelpError(cmd);
            }
        }
    }
}

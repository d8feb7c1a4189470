namespace ArcEngine.ArcCmds.User.Operating
{
    #region Using Directives

    using System;
    using System.Linq;

    using ArcCmds.Publish;

    using HtmlAgilityPack;

    #endregion Using Directives
    /// <summary>
    /// Will show the stations currently active in a contest, read from a website
    /// that maintains activity lists.
    /// </summary>
    public sealed class ShowContestStation : IArcCmd
    {
        #region Private Methods
        #region IsTableNode
        /// <summary>
        /// Determines whether the specified html node is the searched element.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns><c>true</c> if the node has the searched element name; otherwise <c>false</c>.</returns>
        private static bool IsTableNode(HtmlNode node)
        {
            return node.Name == "table";
        } // END Method: IsTableNode
        #endregion IsTableNode
        #region CleanText
        /// <summary>
        /// Removes the markup and unwanted characters from the specified cell text.
        /// </summary>
        /// <param name="text">The cell text.</param>
        /// <returns>The cleaned text.</returns>
        private string CleanText(string text)
        {
            text = text.Trim();
            // Entities are decoded after trimming, so whitespace produced by decoding is not
            // trimmed.
            text = HtmlEntity.DeEntitize(text);
            // Drops the whole header row markup if a cell's inner HTML contains it verbatim; the
            // match is exact, so any change in attributes, order or spacing leaves it in place.
            text = text
                .Replace("<table class=\"table_borders\" width=\"100%\">" +
                         "<tr>" +
                         "<td class=\"row_head\" align=\"center\">Call Sign</td>" +
                         "<td class=\"row_head\" align=\"center\">Club</td>" +
                         "<td class=\"row_head\" align=\"center\">Name</td>" +
                         "<td class=\"row_head\" align=\"center\">City</td>" +
                         "<td class=\"row_head\" align=\"center\">State</td>" +
                         "<td class=\"row_head\" align=\"center\">Grid</td>" +
                         "<td class=\"row_head\" align=\"center\">Class</td>" +
                         "<td class=\"row_head\" align=\"center\">Op</td>" +
                         "<td class=\"row_head\" align=\"center\">Log</td>" +
                         "<td class=\"row_head\" align=\"center\">Star</td>" +
                         "<td class=\"row_head\" align=\"center\">Phone</td>" +
                         "<td class=\"row_head\" align=\"center\">Email</td>" +
                         "<td class=\"row_head\" align=\"center\">Last Update</td>" +
                         "</tr>", string.Empty);
            text = text.Replace("\r", string.Empty);
            text = text.Replace("\n", string.Empty);
            text = text.Replace("\t", string.Empty);
            // Only closing cell tags are stripped; other markup inside a cell stays in the text.
            text = text.Replace("</td>", string.Empty);

            return text;
        } // END Method: CleanText
        #endregion CleanText
        #region ShowHelp
        /// <summary>
        /// Sends the command help to the requester.
        /// </summary>
        /// <param name="cmd">User Cmd.</param>
        private static void ShowHelp(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Invalid command: " + cmd.Rx.Msg);

            ShowContestStationHelp help = new ShowContestStationHelp();
            help.Exec(cmd);

            Publisher pb = new Publisher();
            pb.Process(cmd);
        } // END Method: ShowHelp
        #endregion ShowHelp
        #endregion Private Methods
        #region Publish Methods
        #region Exec
        /// <summary>
        /// Execute interface command.
        /// </summary>
        /// <param name="cmd">User Cmd.</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // The three-token check means the contest name is expected as the third token,
                // Split[2]; any other count goes straight to help.
                if (cmd.Rx.Split.Length == 3)
                {
                    try
                    {
                        // The reply goes only to the requesting user, and the header line is
                        // queued before the page is fetched, so it is already in Tx.Msg if the
                        // fetch fails and help is sent.
                        cmd.Tx.DistroType = DistroType.ToRequester;
                        cmd.Tx.Msg.Add("      Contest Stations");

                        HtmlWeb web = new HtmlWeb();
                        // The contest name is appended to the URL as given, without encoding.
                        HtmlDocument client = web.Load("http://contest.portal32.com/" + cmd.Rx.Split[2]);
                        HtmlNode result = client.DocumentNode.Descendants()
                                                .Where(IsTableNode)
                                                .FirstOrDefault();

                        // Only the first table in the page is checked for the no-data text; if the
                        // page has no table, result is null and the resulting exception lands in
                        // the catch, which shows help.
                        if (result.InnerText.Contains("No Contests"))
                        {
                            cmd.Tx.Msg.Add("      !! No Contests on the Air at this Time !!" + cmd.Rx.Split[2]);
                        }
                        else
                        {
                            // SelectNodes returns null when nothing matches, so a page without
                            // these tables, rows or cells throws here and the user gets the help
                            // text instead of an empty list.
                            foreach (HtmlNode nodeMain in client.DocumentNode.SelectNodes("//table[@class='table_borders']"))
                            {
                                foreach (HtmlNode node in nodeMain.SelectNodes("tr"))
                                {
                                    string temp = string.Empty;

                                    foreach (HtmlNode htmlNode in node.SelectNodes("td"))
                                    {
                                        if (temp == string.Empty)
                                        {
                                            // temp is empty here, so PadLeft(2) yields two spaces:
                                            // the first cell of a row gets a two-space indent and
                                            // a trailing space, and later cells are appended each
                                            // followed by a space as separator.
                                            temp = string.Concat(temp.PadLeft(2), this.CleanText(htmlNode.InnerHtml), " ");
                                        }
                                        else
                                        {
                                            temp += this.CleanText(htmlNode.InnerHtml) + " ";
                                        }
                                    }

                                    cmd.Tx.Msg.Add(temp);
                                }
                            }
                        }

                        // Publishing happens only after every row is queued, so a failure partway
                        // through sends help and no rows are published by this call.
                        Publisher pb = new Publisher();
                        pb.Process(cmd);
                    }
                    catch (Exception)
                    {
                        ShowHelp(cmd);
                    }
                }
                else
                {
                    ShowHelp(cmd);
                }
            }
            catch (Exception)
            {
                ShowHelp(cmd);
            }
        } // END Method: Exec
        #endregion Exec
        #endregion Publish Methods
    } // END Class: ShowContestStation
} // END Namespace: ArcEngine.ArcCmds.User.Operating

/*
 * Runs SHOW/DX: it turns the text after the command into a spot count and a filter expression,
 * joins that with the user's saved DX filter unless the request bypasses it, reads recent DX
 * history and writes each row in one of three layouts. Exec wraps the run in a HistoryQueryTrace
 * that times the format and output phases and records success. The command text is processed in a
 * fixed order: reject top-level commas, expand macros, strip WHERE, detect a beacon history
 * request, take a leading count, detect @ or ? display modes, handle the "-" bypass, turn a bare
 * callsign into Call=, then pass the result to FormatSqlFilter. DataTable expression errors get
 * their own log line and reply; any other exception shows the help text.
 */
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using ArcEngine.ArcObjs.Ui;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Data;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class ShowDx : IArcCmd
    {
        /// <summary>
        /// Replaces control characters with spaces and cuts the text at maximum characters, adding
        /// "..." only when more remain. With maximum 3, "abc" stays "abc" but "abcd" becomes
        /// "abc..."; null gives "".
        /// </summary>
        internal static string DiagnosticText(string value, int maximum)
        {
            value = value ?? "";
            StringBuilder result = new StringBuilder();
            foreach (char c in value)
            {
                if (result.Length >= maximum) { result.Append("..."); break; }
                result.Append(char.IsControl(c) ? ' ' : c);
            }
            return result.ToString();
        }

        private void ExpressionError(NodeUserCmd cmd, Exception error)
        {
            // Both the raw input and the error text are bounded before logging, and the reply
            // repeats a shorter version of the error.
            Log.Warn("Invalid SHOW/DX expression: call=" + cmd.RequesterCallForLog + "; input=" + DiagnosticText(cmd.Rx.Msg, 512) + "; reason=" + DiagnosticText(error.Message, 256));
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Invalid SHOW/DX expression: " + DiagnosticText(error.Message, 200));
            cmd.Tx.Msg.Add("Use SH/DX Band=40. Check SHOW DX FILTER if the problem occurs without a query; saved settings were not changed.");
            new Publisher().Process(cmd);
        }

        /// <summary>
        /// Returns true only for a comma outside quotes, square brackets and parentheses. Two quote
        /// characters in a row inside a quoted string count as an escaped quote, and stray closing
        /// brackets never push a depth below zero. Examples: "SH/DX 100, SH/WWV" is true; "Call IN
        /// ('A,B')" is false.
        /// </summary>
        internal static bool HasTopLevelComma(string text)
        {
            char quote = '\0';
            int bracket = 0, paren = 0;
            text = text ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != 0)
                {
                    if (c == quote)
                    {
                        if (i + 1 < text.Length && text[i + 1] == quote) i++;
                        else quote = '\0';
                    }
                    continue;
                }
                if (c == '\'' || c == '"') quote = c;
                else if (c == '[') bracket++;
                else if (c == ']') bracket = Math.Max(0, bracket - 1);
                else if (c == '(') paren++;
                else if (c == ')') paren = Math.Max(0, paren - 1);
                else if (c == ',' && bracket == 0 && paren == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Recognizes "Beacon" or "Beacons" (any case) as the first word, then an optional plain
        /// digit count, and wraps anything left as an AND clause. "beacons 20 Band=40" sets count
        /// to 20 and criteria to "Beacon AND ( Band=40 )"; "Beacon" alone gives "Beacon". Count is
        /// left unchanged when no number follows.
        /// </summary>
        internal static bool TryPrepareBeaconHistory(string input, ref int count, out string criteria)
        {
            string rest = (input ?? string.Empty).Trim();
            criteria = rest;
            if (rest.Length == 0)
                return false;
            int space = rest.IndexOf(' ');
            string command = space < 0 ? rest : rest.Substring(0, space);
            if (!string.Equals(command, "Beacon", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(command, "Beacons", StringComparison.OrdinalIgnoreCase))
                return false;

            rest = space < 0 ? string.Empty : rest.Substring(space + 1).Trim();
            if (rest.Length > 0)
            {
                space = rest.IndexOf(' ');
                int parsedCount;
                // NumberStyles.None accepts only digits, so "+20" or a value too large for int is
                // not taken as a count and stays part of the criteria text.
                if (int.TryParse(space < 0 ? rest : rest.Substring(0, space),
                    NumberStyles.None, CultureInfo.InvariantCulture, out parsedCount))
                {
                    count = parsedCount;
                    rest = space < 0 ? string.Empty : rest.Substring(space + 1).Trim();
                }
            }
            criteria = rest.Length == 0 ? "Beacon" :
                "Beacon AND ( " + rest + " )";
            return true;
        }

        private void OnError(NodeUserCmd cmd)
        {
            // The raw command text is echoed before the general help lines are added.
            cmd.Tx.Msg.Add("Error processing SHow Dx command: " + cmd.Rx.Msg);
            ShowDxHelp dxHelp = new ShowDxHelp();
            dxHelp.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            // The using block disposes the trace even when Execute returns early or fails.
            using (HistoryQueryTrace history = new HistoryQueryTrace(cmd))
            { Execute(cmd, history); }
        }

        private void Execute(NodeUserCmd cmd, HistoryQueryTrace history)
        {
            try
            {
                DisplayType displayType = DisplayType.Playback;

                cmd.Tx.DistroType = DistroType.ToRequester;
                // The user's configured spot count is the default, and a count in the command
                // replaces it.
                int nmbrSpots = cmd.Requester.Cfg.Dx.NmbrSpots;
                string cmdMsgSql = string.Empty;
                // The comma check runs first, so a line holding several commands runs none of
                // them.
                if (HasTopLevelComma(cmd.Rx.Msg))
                {
                    cmd.Tx.DistroType = DistroType.ToRequester;
                    cmd.Tx.Msg.Add("Invalid SHOW/DX command: commas cannot separate commands. Nothing was executed.");
                    cmd.Tx.Msg.Add("Send SHOW DX 100 and SHOW WWV on separate lines. In SpotCollector startup commands, separate them with <enter>, not a comma.");
                    new Publisher().Process(cmd);
                    return;
                }

                // Three or more tokens means something follows the two command words, and the raw
                // text from the third token on is macro-expanded with the requester's callsign.
                if (cmd.Rx.Split.Length >= 3)
                {
                    cmdMsgSql = UtilsMacros.ExpandDxFilterMacros(cmd.Rx.GetRawMsgEnd(2), cmd.Requester.Call);
                    cmdMsgSql = UtilsMacros.ExpandRepeatableFilterMacros(cmdMsgSql);
                }
                // Every "WHERE " is removed, in any case and at any position, not only at the
                // start.
                cmdMsgSql = Regex.Replace(cmdMsgSql, "WHERE ", string.Empty, RegexOptions.IgnoreCase);

                string beaconCriteria;
                bool beaconHistory = TryPrepareBeaconHistory(cmdMsgSql, ref nmbrSpots, out beaconCriteria);
                if (beaconHistory)
                {
                    cmdMsgSql = beaconCriteria;
                }

                // Text starting with "opdx" in any case skips the whole query and output block.
                if (!cmdMsgSql.ToLower().StartsWith("opdx"))
                {
                    bool bypassUserFilter;
                    //SHOW/DX 20 [ expression ]
                    ArcEngine.ArcCmds.Publish.Publisher pub;

                    if (cmdMsgSql.Length > 0)
                    {
                        string[] cmdMsgParts = cmdMsgSql.Split(' ');
                        if (cmdMsgParts != null && cmdMsgParts.Length > 0)
                        {
                            // A numeric first token is the count and the rest becomes the
                            // expression; if what remains is also numeric it is a band. "SH/DX 20
                            // 40" gives 20 spots of "Band=40", while "SH/DX 40" gives 40 spots
                            // with no expression.
                            if (UtilsNumeric.IsNumeric(cmdMsgParts[0]))
                            {
                                nmbrSpots = System.Convert.ToInt32(cmdMsgParts[0]);

                                int index = cmdMsgSql.IndexOf(' ');
                                if (index > 0)
                                {
                                    cmdMsgSql = cmdMsgSql.Substring(index + 1);
                                }
                                else
                                {
                                    cmdMsgSql = string.Empty;
                                }
                            }

                            if (cmdMsgSql.Length > 0 && UtilsNumeric.IsNumeric(cmdMsgSql))
                            {
                                cmdMsgSql = "Band=" + cmdMsgSql;
                            }
                        }
                    }

                    // Every "@" or "?" is removed wherever it appears; when both are present Route
                    // wins because it is checked second.
                    if (cmdMsgSql.IndexOf("@") > -1)
                    {
                        displayType = DisplayType.Realtime;
                        cmdMsgSql = cmdMsgSql.Replace("@", string.Empty);
                    }
                    if (cmdMsgSql.IndexOf("?") > -1)
                    {
                        displayType = DisplayType.Route;
                        cmdMsgSql = cmdMsgSql.Replace("?", string.Empty);
                    }
                    cmdMsgSql = cmdMsgSql.Trim();

                    // A lone "-" or a leading "- " drops the user's own filter from the query.
                    // Beacon history also bypasses it, but its criteria keep their text.
                    bypassUserFilter = beaconHistory || cmdMsgSql == "-" || cmdMsgSql.StartsWith("- ");
                    if (!beaconHistory && bypassUserFilter) cmdMsgSql = cmdMsgSql.Substring(1).Trim();

                    // A bare valid callsign becomes a Call= test; it is upper-cased only for the
                    // check, not in the expression.
                    if (UtilsCallsign.IsValidCall(cmdMsgSql.ToUpperInvariant()))
                    {
                        cmdMsgSql = "Call=" + cmdMsgSql;
                    }

                    cmdMsgSql = cmd.Requester.Om.Caches.Dx.FormatSqlFilter(cmdMsgSql, true);

                    // The count is capped by the server maximum and by 10000 and is at least 1.
                    // Example: 0 becomes 1, and 50000 with a server maximum of 20000 becomes
                    // 10000.
                    nmbrSpots = Math.Max(1, Math.Min(10000,
                        Math.Min(nmbrSpots, cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrDxSpots)));
                    OutputDxSpots(cmd, displayType, cmdMsgSql, nmbrSpots, bypassUserFilter, history);

                    pub = new Publisher();
                    using (HistoryQueryTrace.Measure(history, HistoryPhase.Output)) pub.Process(cmd);
                    // Success is recorded only after publishing returns, so a failure in any
                    // earlier step leaves it unset.
                    history.Data.Success = true;
                }
            }
            catch (SyntaxErrorException ex) { ExpressionError(cmd, ex); }
            catch (EvaluateException ex) { ExpressionError(cmd, ex); }
            catch (Exception ex)
            {
                // Only the caller's callsign is logged; the command text is left out of this log
                // line.
                Log.Error("SHOW/DX failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) + "; arguments omitted.", ex);
                OnError(cmd);
            }
        }

        private static void OutputDxSpots(NodeUserCmd cmd,
            DisplayType displayType, string cmdMsgSql, int nmbrSpots, bool bypassFilter,
            HistoryQueryTrace history)
        {
            string currSql;
            int offset = 0;

            // The user's own filter comes first; the command expression is
            // appended only as an explicit AND, never instead of it.
            if (bypassFilter)
            {
                currSql = cmdMsgSql;
            }
            else
            {
                // This returns a string that the code below reads only by its length, so an empty
                // result means no usable saved filter.
                string filter = ArcEngine.ArcCaches.FilterPreparation.FirstValidHistoryPredicate(
                    cmd.Requester.Cfg.Dx.Filter);
                if (filter.Length > 0 && cmdMsgSql.Length > 0)
                    currSql = "( " + filter + " ) AND ( " + cmdMsgSql + " )";
                else if (cmdMsgSql.Length > 0)
                    currSql = cmdMsgSql;
                else
                    currSql = filter;
            }
            DataTable dt = cmd.Requester.Om.Caches.Dx.GetRecentDataTable(
                currSql, nmbrSpots, history);
            // A null table is turned into an exception, which the general handler in Execute
            // answers with the help text.
            if (dt == null)
                throw new InvalidOperationException("DX history query failed.");
            if (dt.Rows.Count == 0)
            {
                cmd.Tx.Msg.Add("(no dx records found)");
                return;
            }

            // Only the last nmbrSpots rows are written. Example: 120 rows for a count of 100 gives
            // offset 20, so rows 20 to 119 are shown.
            if (dt.Rows.Count > nmbrSpots)
            {
                offset = dt.Rows.Count - nmbrSpots;
            }

            using (HistoryQueryTrace.Measure(history, HistoryPhase.Format))
            {
            for (int i = offset; i < dt.Rows.Count; i++)
            {
                switch(displayType)
                {
                    case DisplayType.Playback:
                        GetPlayBackFormat(cmd, dt.Rows[i]);
                        break;

                    case DisplayType.Realtime:
                        GetRealTimeFormat(cmd, dt.Rows[i]);
                        break;

                    case DisplayType.Route:
                        GetRouteFormat(cmd, dt.Rows[i]);
                        break;
                }
            }
            }
        }

        /// <summary>
        /// Builds the line by fixed columns: frequency with one decimal and two trailing spaces
        /// right-aligned in 10 characters, callsign padded to column 22, time and comment padded to
        /// column 70, then the spotter in angle brackets. 14025.0 becomes " 14025.0  " followed by
        /// the callsign.
        /// </summary>
        public static void GetPlayBackFormat(NodeUserCmd cmd, DataRow row)
        {
            double freq = (double)row["Freq"];
            string strMsg = freq.ToString("0.0  ", CultureInfo.InvariantCulture);
            strMsg = strMsg.PadLeft(10, ' ');
            strMsg += row["Call"].ToString();
            strMsg = strMsg.PadRight(22, ' ');
            strMsg += ((DateTime)row["Dts"]).ToString("dd-MMM-yyyy HHmmZ", CultureInfo.InvariantCulture) + "  " +
                row["Comment"].ToString().Trim();
            strMsg = strMsg.PadRight(70, ' ');
            strMsg += "<" + row["Spotter"].ToString().Trim() + ">";

            // The finished line is not added here; GetEnhancedDxSpotComment adds it, with or
            // without the extension text.
            GetEnhancedDxSpotComment(cmd, row, strMsg);
        }

        /// <summary>
        /// Check lotw and cty values in a dxspot's SQL row and check the
        /// user's Extension settings.  If the user has opted to see
        /// additional bits of information based on lotw or cty, the
        /// normal dxspot (copied in msg param) will have the bit appended
        /// to the far right part of the string.
        /// </summary>
        /// <param name="cmd">NodeUserCmd</param>
        /// <param name="row">SQL row</param>
        /// <param name="msg">backup copy of the msg</param>
        private static void GetEnhancedDxSpotComment(NodeUserCmd cmd, DataRow row, string msg)
        {
            string cty = row["Cty"].ToString();
            bool bLotw = (bool)row["Lotw"];
            string strCty = string.Empty;

            // Lotw shows as "+" only when both the user option and the row flag are set.
            if (cmd.Requester.Cfg.Dx.CommentExt.Lotw & bLotw)
            {
                strCty = "+";
            }

            if (cmd.Requester.Cfg.Dx.CommentExt.Cty)
            {
                // A hyphen is added only when the text already holds two or more characters. With
                // Lotw, Cty and Section on, cty "K" and section "CT", "+" becomes "+K" and then
                // "+K-CT".
                if (strCty.Length < 2)
                {
                    strCty += cty;
                }
                else
                {
                    strCty += "-" + cty;
                }
            }

            // Section and county are added only for rows whose Cty value is "K".
            if (cty == "K")
            {
                if (cmd.Requester.Cfg.Dx.CommentExt.Section)
                {
                    if (strCty.Length < 2)
                    {
                        strCty += row["ArrlSection"].ToString();
                    }
                    else
                    {
                        strCty += "-" + row["ArrlSection"]?.ToString();
                    }
                }
                if (cmd.Requester.Cfg.Dx.CommentExt.County)
                {
                    if (strCty.Length < 2)
                    {
                        strCty += row["County"].ToString();
                    }
                    else
                    {
                        strCty += "-" + row["County"]?.ToString();
                    }
                }
            }

            string temp;
            if (RoomInDxSpotForExtComment(strCty.Length, msg))
            {
                // The extension text is placed so it ends just before index 69, overwriting blank
                // padding while the line length stays the same. With a 5-character text,
                // characters 64 to 68 are replaced and "<spotter>" keeps its position.
                temp = msg.Substring(0, 69 - strCty.Length) + strCty + msg.Substring(69);
            }
            else
            {
                temp = msg;
            }

            cmd.Tx.Msg.Add(temp);
        }

        /// <summary>
        /// Check the normal dxspot if there is enough blank white space is 
        /// available to insert LOTW and/or CTY bit of information.
        /// </summary>
        /// <param name="lenght">length of strCty (the part that holds LOTW and/or CTY info</param>
        /// <param name="msg">MSG part of the outgoing dxspot</param>
        /// <returns>True if there is enough white space for new information</returns>
        private static bool RoomInDxSpotForExtComment(int lenght, string msg)
        {
            // Checks the length characters just before column 70; a length of zero checks nothing
            // and returns true. Every playback line is padded to at least 70 characters, so these
            // indexes are always in range.
            for (int i = 70 - lenght; i < 70; i++)
            {
                if (msg[i] != ' ')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Realtime filter
        /// </summary>
        private static void GetRealTimeFormat(NodeUserCmd userCmd, DataRow row)
        {
            string strSpottter = row["Spotter"].ToString().Trim();
            // Rows whose spotter fails the length check are skipped without any output.
            if (!ArcEngine.ArcCmds.Dx.TelnetSpotParser.IsSpotterLengthAllowed(strSpottter)) return;

            double fd = (double)row["Freq"];
            string str = fd.ToString("#########.0", CultureInfo.InvariantCulture);

            DateTime dt = (DateTime)row["Dts"];
            string msg = "Dx de " + strSpottter + ":";
            // Pads so the frequency ends at column 24, always leaving at least one space after the
            // colon. "Dx de K1ABC:" (12 characters) with "14025.0" pads to 17, so the frequency
            // fills columns 17 to 23.
            msg = msg.PadRight(Math.Max(msg.Length + 1, 24 - str.Length), ' ');

            msg += str + "  " + row["Call"]?.ToString();
            msg = msg.PadRight(39, ' ') + row["Comment"]?.ToString();
            // The comment column starts at 39 and the HHmmZ time is placed at column 70 or later.
            msg = msg.PadRight(70, ' ') + dt.ToString("HHmmZ", CultureInfo.InvariantCulture);
            userCmd.Tx.Msg.Add(msg);
        }

        /// <summary>
        /// Route Filter
        /// </summary>
        private static void GetRouteFormat(NodeUserCmd userCmd, DataRow row)
        {
            string msg = row["Route"].ToString().Trim();
            msg = ScrubRoute(msg);

            DateTime dt = (DateTime)row["Dts"];
            string strFormat = dt.ToString("dd-MMM-yyyy HHmmZ", CultureInfo.InvariantCulture);
            strFormat += " " + row["Call"].ToString().Trim() + " de " + row["Spotter"].ToString().Trim();
            // The receive time uses a 12-hour format with AM/PM and, unlike the other fields, the
            // current culture.
            strFormat += "=" + ((DateTime)row["DtsRx"]).ToString("hh:mm:ss.fff tt");
            strFormat += " Rte: " + msg;
            userCmd.Tx.Msg.Add(strFormat);
        }

        /// <summary>
        /// Remove excess periods, colons and times from ssid's
        /// </summary>
        /// <param name="msg">Route</param>
        /// <returns>Normalize routing</returns>
        public static string ScrubRoute(string msg)
        {
            char[] cRoute = msg.Trim().ToCharArray();
            // Inside brackets, a colon starts a skipped part that runs to the closing bracket;
            // outside brackets each period becomes "<". Example: "N1A.K2B[X:12:00].W3C" becomes
            // "N1A<K2B[X]<W3C".
            bool b1 = false;
            bool b2 = false;
            string str = string.Empty;
            for (int i = 0; i < cRoute.Length; i++)
            {
                if (cRoute[i] == '[')
                {
                    b1 = true;
                    str += cRoute[i].ToString();
                }
                else if (cRoute[i] == ']')
                {
                    b1 = false;
                    b2 = false;
                    str += cRoute[i].ToString();
                }
                else if (b1 && cRoute[i] == ':')
                {
                    b2 = true;
                }
                else if (!b2)
                {
                    if (cRoute[i] == '.' && !b1)
                    {
                        str += "<";
                    }
                    else
                    {
                        str += cRoute[i].ToString();
                    }
                }
            }

            return str;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(ShowDx));

        /// <summary>
        /// Playback is the default; "@" selects Realtime and "?" selects Route.
        /// </summary>
        private enum DisplayType
        {
            Playback,
            Realtime,
            Route
        }
    }
}

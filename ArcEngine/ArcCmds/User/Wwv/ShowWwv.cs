/*
 * Answers a request for recent WWV reports. Exec first rejects input that appears to chain several
 * commands with commas. It then takes an optional leading count, defaulting to the user's
 * configured number, and switches to route display if a "#" appears anywhere. The WWV cache turns
 * the remaining text into a filter for this user, and the matching rows are printed.
 * OutputWwvSpots fetches the table, keeps only the last rows and formats each with GetWwvSpot or
 * GetRouteFormat. Failures are logged with only the caller's callsign and answered with the error
 * and help text.
 */
using log4net;
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArcEngine.ArcCmds.User.Wwv
{
    /// <summary>
    ///   Show WWV command.
    ///   
    ///   Parameters: 
    ///   
    ///   Count:   (optional), the number of spots to show.
    ///   LogicOp: &lt; - Specifies spots less than the spot value
    ///            &gt; - Specifies spots greater than the spot value
    ///            = - Specifies spots equal to the spot value
    ///   Filter:  Zero to many predicates. 
    ///   
    ///   Format: 
    ///   ========
    ///   show/wwv count logicOp filter [filter] ...
    ///   show/wwv
    ///   show/wwv 15
    ///   show/wwv 20 
    ///   show/wwv &gt; 300 
    ///   show/wwv 15 &gt; 300 
    ///   show/wwv 20 sfi &gt; 300  
    ///   show/wwv 20 sfi &gt; 300 spotter n0call 
    ///   show/wwv 20 = 200 
    ///   show/wwv 20 = 200 spotter n0call 
    ///   show/wwv 20 A = 0 
    ///   show/wwv 30 A = 7 grid ff46 date 2018-12-30 
    ///   show/wwv 30 A = 3 grid ff46 dts &gt;= 2018-12-30
    ///   show/wwv 30 A = 3 grid ff46 dts &lt; 2018-12-30
    ///   show/wwv 30 A = 3 spotter k5 grid ff45 dts &lt; 2018-12-30
    ///   show/wwv 30 A = 3 spotter k5 grid ff45 dts = 2018-12-30
    ///   show/wwv 30 spotter = n0call
    ///   
    ///   Notes:
    ///   ======
    ///   1.  Anything can be in either case.
    ///   
    /// </summary>
    public sealed class ShowWwv : IArcCmd
    {
        /// <summary>
        /// Used only in Exec's catch block; the message written through it leaves out the user's
        /// arguments.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShowWwv));

        /// <summary>
        /// Selects the row format: Playback prints date and hour, SFI, A, K, forecast and spotter
        /// columns; Route prints a timestamp, the spotter and the route path.
        /// </summary>
        private enum DisplayType
        {
            Playback = 0,
            Route = 1
        }

        #region Internal methods

        /// <summary>
        /// The help command it runs publishes the reply, so OnError has no publish of its own.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show WWV command: " + cmd.Rx.Msg);
            ShowWwvHelp showHelp = new ShowWwvHelp();
            showHelp.Exec(cmd);
        }

        #endregion

        #region IArcCmd

        /// <inheritdoc />
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                ShowWwv.DisplayType displayType = ShowWwv.DisplayType.Playback;
                cmd.Tx.DistroType = DistroType.ToRequester;
                // The check runs on the raw text from the third token on, before any parsing; a
                // match publishes an explanation and returns without querying the cache.
                if (HasCombinedCommands(cmd.Rx.GetRawMsgEnd(2)))
                {
                    cmd.Tx.Msg.Add("Send one command per line. For example, send SHOW WWV 50, SHOW DX 100 and SET DX FILTER as separate lines; commas do not separate commands.");
                    new Publish.Publisher().Process(cmd);
                    return;
                }

                // The count keeps the requester's configured WWV value unless the first argument
                // word is numeric.
                int nmbrSpots = cmd.Requester.Cfg.Wwv.NmbrSpots;
                string cmdMsg = string.Empty;

                // If theres at least 3 words on the line, then we will assume there are parameters
                if (cmd.Rx.Split.Length >= 3)
                {
                    cmdMsg = cmd.Rx.GetMsgEnd(2);
                }

                // Check for a number of spots
                if (cmdMsg.Length > 0)
                {
                    string[] spotSpit = cmdMsg.Split(' ');
                    if (spotSpit.Length > 0)
                    {
                        if (ArcShared.ArcUtils.UtilsNumeric.IsNumeric(spotSpit[0]))
                        {
                            // E.g. "20 sfi > 300" sets nmbrSpots to 20 and leaves "sfi > 300" as
                            // the filter text; a number outside the int range makes
                            // Convert.ToInt32 throw, and the catch block answers.
                            nmbrSpots = Convert.ToInt32(spotSpit[0]);
                            cmdMsg = cmdMsg.Substring(spotSpit[0].Length).TrimStart();
                        }
                    }
                }

                // Any "#" anywhere selects route display, and every "#" is removed before the text
                // becomes a filter.
                if (cmdMsg.IndexOf("#") > -1)
                {
                    displayType = DisplayType.Route;
                    cmdMsg = cmdMsg.Replace("#", string.Empty);
                }

                // The cache turns the user's filter words into its SQL filter for this caller; the
                // result replaces cmdMsg and goes straight into the query.
                cmdMsg = cmd.Requester.Om.Caches.Wwv.FormatSqlFilterForUser(cmdMsg, cmd.Requester.Call);

                OutputWwvSpots(cmd, cmdMsg, nmbrSpots, displayType);

                Publish.Publisher output = new Publish.Publisher();
                output.Process(cmd);
            }
            catch (Exception e)
            {
                // Also covers a null Requester: the callsign is logged only when present and
                // valid, otherwise "(unknown)" is written.
                string callSign = null != cmd.Requester
                    && !string.IsNullOrEmpty(cmd.Requester.Call)
                    && ArcShared.ArcUtils.UtilsCallsign.IsValidCallOrTelnetUserCall(cmd.Requester.Call)
                    ? cmd.Requester.Call
                    : "(unknown)";
                Log.Error($"SHOW/WWV failed: call={callSign}; arguments omitted.", e);
                OnError(cmd);
            }
        }

        #endregion

        /// <summary>
        /// Returns true when the text looks like commands joined by commas. A leading count
        /// followed by a comma, as in "50, SHOW DX", matches at once. Otherwise it scans the text,
        /// skipping quoted strings and square-bracket groups, and flags a top-level comma followed
        /// by SH, SHOW, SET, DX, WWV, BYE or QUIT standing as a word or before "/" or "_". "sfi
        /// &gt; 300, sh dx" is true; "spotter 'a, show'" and "sfi, dxcc" are false.
        /// </summary>
        internal static bool HasCombinedCommands(string arguments)
        {
            if (Regex.IsMatch(arguments, @"^\s*\d+\s*,"))
            {
                return true;
            }

            // '\0' means outside a quote; otherwise it holds the character that opened the current
            // quoted string.
            char quote = '\0';
            int filterGroupDepth = 0;
            for (int index = 0; index < arguments.Length; index++)
            {
                char character = arguments[index];
                if (quote != '\0')
                {
                    if (character == quote)
                    {
                        // A doubled quote character stays inside the string: index skips the
                        // second one, so in 'it''s' scanning continues inside the quotes.
                        if (index + 1 < arguments.Length && arguments[index + 1] == quote)
                        {
                            index++;
                        }
                        else
                        {
                            quote = '\0';
                        }
                    }

                    continue;
                }

                if (character == '\'' || character == '"')
                {
                    quote = character;
                }
                else if (character == '[')
                {
                    filterGroupDepth++;
                }
                else if (character == ']')
                {
                    // Clamped at zero so a stray "]" cannot make later top-level commas count as
                    // nested.
                    filterGroupDepth = Math.Max(0, filterGroupDepth - 1);
                }
                else if (character == ',' && filterGroupDepth == 0
                    && Regex.IsMatch(
                        arguments.Substring(index + 1),
                        @"^\s*(?:SH(?:OW)?|SET|DX|WWV|BYE|QUIT)(?:\s|/|_|$)",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    return true;
                }
            }

            return false;
        }

        #region Private helpers

        /// <summary>
        /// Asks the WWV cache for rows matching the filter, limited by nmbrSpots, then prints a
        /// header and one line per kept row. A null or empty result prints only "(no wwv records
        /// found)", without the header.
        /// </summary>
        private static void OutputWwvSpots(NodeUserCmd cmd, string cmdMsgSql, int nmbrSpots, DisplayType displayType)
        {
            int takeCnt = 0;
            DataTable dt = cmd.Requester.Om.Caches.Wwv.GetDataTableForUser(cmdMsgSql, nmbrSpots, cmd.Requester.Call);
            if (null == dt || dt.Rows.Count == 0)
            {
                cmd.Tx.Msg.Add("(no wwv records found)");
                return;
            }
            // If more rows come back than requested, the earlier ones are skipped so only the last
            // nmbrSpots print; e.g. 30 rows with a count of 20 start at index 10.
            if (dt.Rows.Count > nmbrSpots)
            {
                takeCnt = dt.Rows.Count - nmbrSpots;
            }

            cmd.Tx.Msg.Add("   Date     Hour  SFI   A   K   Forecast");

            for (int index = takeCnt; index < dt.Rows.Count; index++)
            {
                switch (displayType)
                {
                    case DisplayType.Playback:
                        cmd.Tx.Msg.Add(GetWwvSpot(dt.Rows[index]));
                        break;
                    case DisplayType.Route:
                        cmd.Tx.Msg.Add(GetRouteFormat(dt.Rows[index]));
                        break;
                }
            }
        }

        /// <summary>
        /// Builds one fixed-column line: date and hour, then SFI four spaces later, A from column
        /// 24, K from 28, the forecast from 32 cut to 38 characters, and the spotter in angle
        /// brackets after column 69. PadRight only widens, so a field already past its column
        /// pushes later ones right. The "Dts" cast throws if the value is not a DateTime.
        /// </summary>
        public static string GetWwvSpot(DataRow row)
        {
            DateTime date = (DateTime) row["Dts"];
            string dateHour = date.ToString("dd-MMM-yyyy HH", CultureInfo.InvariantCulture);
            string part1 = dateHour
                + "    " + row["Sfi"]?.ToString();
            part1 = part1.PadRight(24, ' ') + row["A"]?.ToString();
            part1 = part1.PadRight(28, ' ') + row["K"]?.ToString();
            string part2 = row["Forecast"].ToString();
            if (part2.Length > 38)
                part2 = part2.Substring(0, 38);
            string full = part1.PadRight(32, ' ') + part2;
            full = full.PadRight(69, ' ') + "  <" + row["Spotter"]?.ToString() + ">";

            return full;
        }

        /// <summary>
        /// Gives the timestamp with hour, minute and "Z", the spotter after "de", and the route
        /// with every "." turned into "&lt;", so "A.B.C" prints as "A&lt;B&lt;C".
        /// </summary>
        private static string GetRouteFormat(DataRow row)
        {
            DateTime date = (DateTime)row["Dts"];
            string dateTime = date.ToString("dd-MMM-yyyy HHmmZ", CultureInfo.InvariantCulture);
            return dateTime + " de " + row["Spotter"]?.ToString() 
                + " Route: " + row["Route"].ToString().Replace(".", "<");
        }

        #endregion
    }
}

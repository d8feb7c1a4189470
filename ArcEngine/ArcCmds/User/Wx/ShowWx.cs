/*
 * Handles SHOW/WX: an optional leading number overrides the user's saved count, a '#' switches
 * output to route lines, and the rest is formatted as a filter and combined with the user's stored
 * WX filter. Rows from the WX cache are cut to the last count rows and published to the requester.
 * Any exception is logged and answered with an error line plus the help text.
 */
using System;
using System.Data;
using System.Globalization;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.User.Wx;

/// <summary>
///     Provider for the Show Wx command.
/// </summary>
public sealed class ShowWx : IArcCmd
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(ShowWx));

    /// <summary>
    /// Playback prints timestamp, spotter and message; Route prints timestamp, spotter and the
    /// stored route.
    /// </summary>
    private enum DisplayType
    {
        Playback,
        Route
    }

    /// <summary>
    ///     Reports a command error and shows the help text.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    private static void OnError(NodeUserCmd cmd)
    {
        cmd.Tx.Msg.Add("Error processing Show WX command: " + cmd.Rx.Msg);
        var replyObj = new ShowWxHelp();
        replyObj.Exec(cmd);
    }

    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        try
        {
            var displayType = DisplayType.Playback;

            cmd.Tx.DistroType = DistroType.ToRequester;
            var nmbrSpots = cmd.Requester.Cfg.Wx.NmbrSpots;
            var cmdMsgEnd = string.Empty;
            if (cmd.Rx.Split.Length >= 3) cmdMsgEnd = cmd.Rx.GetMsgEnd(2);

            if (cmdMsgEnd.Length > 0)
            {
                var sp = cmdMsgEnd.Split(' ');
                if (sp.Length > 0 && UtilsNumeric.IsNumeric(sp[0]))
                {
                    // E.g. "20 msg=*tornado*" gives 20 spots and leaves "msg=*tornado*"; a
                    // conversion that throws lands in the catch below.
                    nmbrSpots = Convert.ToInt32(sp[0]);
                    cmdMsgEnd = cmdMsgEnd.Substring(sp[0].Length)
                        .TrimStart();
                }
            }

            // The '#' may appear anywhere; every occurrence is removed so it does not reach the
            // filter text.
            if (cmdMsgEnd.IndexOf("#") > -1)
            {
                displayType = DisplayType.Route;
                cmdMsgEnd = cmdMsgEnd.Replace("#", "");
            }

            cmdMsgEnd = cmd.Requester.Om.Caches.Ann.FormatSqlFilter(cmdMsgEnd);
            OutputWxSpots(cmd, cmdMsgEnd, nmbrSpots, displayType);

            var publisher = new Publisher();
            publisher.Process(cmd);
        }
        catch (Exception ex)
        {
            // Arguments are kept out of the log; only the requester's call, or "(unknown)" when
            // cmd is null, is recorded.
            Log.Error("SHOW/WX failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog) + "; arguments omitted.", ex);
            OnError(cmd);
        }
    }

    private static void OutputWxSpots(NodeUserCmd cmd, string cmdMsgSql, int nmbrSpots, DisplayType displayType)
    {
        var sql = string.Empty;
        var start = 0;

        // A lone "-" sends an empty filter, bypassing the stored one; otherwise both filters are
        // parenthesized and ANDed, e.g. stored "a OR b" with "c" gives "( a OR b ) AND ( c )".
        if (cmdMsgSql == "-")
            sql = cmdMsgSql.Replace("-", string.Empty)
                .Trim();
        else if (cmd.Requester.Cfg.Wx.Filter.Length > 0 && cmdMsgSql.Length > 0)
            sql = "( " + cmd.Requester.Cfg.Wx.Filter + " ) AND ( " + cmdMsgSql + " )";
        else if (cmdMsgSql.Length > 0)
            sql = cmdMsgSql;
        else
            sql = cmd.Requester.Cfg.Wx.Filter;

        var dt = cmd.Requester.Om.Caches.Wx.GetDataTable(sql, nmbrSpots);
        if (dt == null || dt.Rows.Count == 0)
        {
            cmd.Tx.Msg.Add("(no wx records found)");
            return;
        }

        // With 25 rows and nmbrSpots 10, start is 15 and rows 15 to 24 are printed.
        if (dt.Rows.Count > nmbrSpots) start = dt.Rows.Count - nmbrSpots;

        for (var i = start; i < dt.Rows.Count; i++)
            switch (displayType)
            {
                case DisplayType.Playback:
                    cmd.Tx.Msg.Add(GetWxSpot(dt.Rows[i]));
                    break;
                case DisplayType.Route:
                    cmd.Tx.Msg.Add(GetRouteFormat(dt.Rows[i]));
                    break;
            }
    }

    private static string GetWxSpot(DataRow row)
    {
        var dtsDisplay = ((DateTime)row["Dts"]).ToString("dd-MMM HHmmZ", CultureInfo.InvariantCulture);
        return dtsDisplay + "  de " + row["Spotter"]
            + ": "
            + row["Msg"]
            + " ";
    }

    private static string GetRouteFormat(DataRow row)
    {
        var dtsDisplay = ((DateTime)row["Dts"]).ToString("dd-MMM-yyyy HHmmZ", CultureInfo.InvariantCulture);
        // Dots in the route become '<', so "A.B.C" prints as "A<B<C".
        return dtsDisplay + " de " + row["Spotter"] + " Route: " + row["Route"].ToString().Replace(".", "<");
    }
}

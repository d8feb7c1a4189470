/*
 * Handles SHOW/WCY by turning an optional count or from-to range into 1-based report positions,
 * clamping them to the server's WCY limit and listing matching rows from the requester's WCY
 * cache. Bad arguments go to ShowWcyHelp, empty results print a placeholder, and each return path
 * ends in WcyReply.Send.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wcy;

/// <summary>
///     Provider for the Show Hourly WCY command.
/// </summary>
public sealed class ShowWcy : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // Defaults show positions 1 through the user's saved count, read through WcyReply.Config
        // so missing settings are created first.
        var fromSeq = 1;
        var toSeq = WcyReply.Config(cmd).NmbrSpots;
        var argument = cmd.Rx.Split.Length > 2 ? cmd.Rx.GetMsgEnd(2).Trim() : string.Empty;
        if (argument.Length > 0)
        {
            // Whole-argument match, so "11-20" is a range while "11 - 20" fails both this and the
            // single-number parse and gets help.
            var range = Regex.Match(argument, @"\A([0-9]+)-([0-9]+)\z");
            if (range.Success)
            {
                // Reversed or zero ranges such as "20-11" or "0-5" are rejected; NumberStyles.None
                // also refuses signs and spaces.
                if (!int.TryParse(range.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out fromSeq)
                    ||
                    !int.TryParse(range.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out toSeq)
                    || fromSeq < 1 || toSeq < fromSeq)
                {
                    new ShowWcyHelp().Exec(cmd);
                    return;
                }
            }
            else if (int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var requestedCount)
                     && requestedCount > 0)
            {
                toSeq = requestedCount;
            }
            else
            {
                new ShowWcyHelp().Exec(cmd);
                return;
            }
        }

        // With a limit of 15, "11-20" keeps fromSeq 11 and clamps toSeq to 15, printing up to five
        // rows, while "16-20" prints the placeholder.
        var maxReports = cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrWcySpots;
        if (fromSeq > maxReports)
        {
            cmd.Tx.Msg.Add("(no wcy records found)");
            WcyReply.Send(cmd);
            return;
        }

        toSeq = Math.Min(toSeq, maxReports);
        var dt = cmd.Requester.Om.Caches.Wcy.GetDataTable(toSeq, cmd.Requester.Call);
        if (dt == null || dt.Rows.Count < fromSeq)
        {
            cmd.Tx.Msg.Add("(no wcy records found)");
            WcyReply.Send(cmd);
            return;
        }

        cmd.Tx.Msg.Add("   Date     Hour SFI   A   K  expK   R SA    GMF       Au");
        var last = Math.Min(toSeq, dt.Rows.Count);
        // Positions are 1-based, hence the i - 1 index; last also stops at the row count when the
        // cache returns fewer rows.
        for (var i = fromSeq; i <= last; i++) cmd.Tx.Msg.Add(Format(dt.Rows[i - 1]));

        WcyReply.Send(cmd);
    }

    /// <summary>
    /// Fixed-width line under the header: hour padded to two digits, the two text fields
    /// left-aligned, spotter in angle brackets.
    /// </summary>
    internal static string Format(DataRow row)
    {
        var dts = (DateTime)row["ReportDts"];
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1:00} {2,5} {3,3} {4,3} {5,5} {6,3} {7,-5} {8,-5} {9,6}   <{10}>",
            dts.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
            dts.Hour,
            row["Sfi"],
            row["A"],
            row["K"],
            row["ExpectedK"],
            row["R"],
            row["SolarActivity"],
            row["GeomagneticField"],
            row["Aurora"],
            row["Spotter"]
        );
    }
}

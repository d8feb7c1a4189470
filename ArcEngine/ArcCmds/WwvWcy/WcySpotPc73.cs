/*
 * Parses one caret-separated WCY line into the inherited report and passes it to the shared
 * sequence that validates, caches and publishes it. Read fills fields by position, ProcessSpot
 * checks and stores them, and Wcy.IsDupe keeps a report the cache already held out of the warning
 * log.
 */
using System;
using System.Globalization;
using System.Reflection;
using log4net;

namespace ArcEngine.ArcCmds.WwvWcy
{
    /// <summary>
    /// A WCY report received as PC73^date^hour^SFI^A^K^expK^R^SA^GMF^Au^spotter^origin node^Hnn^.
    /// </summary>
    public sealed class WcySpotPc73 : WcySpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            ReportCmd.Exec(cmd, _log, () => Read(cmd), ProcessSpot, () => Wcy.IsDupe);
        }

        private void Read(NodeUserCmd cmd)
        {
            // A short message or a non-numeric value throws into the caller's catch.
            var splits = cmd.Rx.Msg.Split('^');
            // Fields 1 and 2 are joined with a space and read as day-month-year and hour;
            // single-letter d and H also accept two digits, and the time is taken and kept as UTC.
            Wcy.ReportDts = DateTime.ParseExact(splits[1].Trim() + " " + splits[2].Trim(), "d-MMM-yyyy H",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            Wcy.Sfi = int.Parse(splits[3].Trim(), CultureInfo.InvariantCulture);
            Wcy.A = int.Parse(splits[4].Trim(), CultureInfo.InvariantCulture);
            Wcy.K = int.Parse(splits[5].Trim(), CultureInfo.InvariantCulture);
            Wcy.ExpectedK = int.Parse(splits[6].Trim(), CultureInfo.InvariantCulture);
            Wcy.R = int.Parse(splits[7].Trim(), CultureInfo.InvariantCulture);
            Wcy.SolarActivity = splits[8].Trim();
            Wcy.GeomagneticField = splits[9].Trim();
            Wcy.Aurora = splits[10].Trim();
            Wcy.Spotter = splits[11].Trim();
            Wcy.SpotterNode = splits[12].Trim();
            // The hop field is optional and read only when it starts with H: "H99" gives 99,
            // otherwise Hops keeps its value.
            if (splits.Length > 13 && splits[13].StartsWith("H", StringComparison.Ordinal))
                Wcy.Hops = int.Parse(splits[13].Substring(1), CultureInfo.InvariantCulture);
            Wcy.Route = cmd.Requester.Call;
        }
    }
}

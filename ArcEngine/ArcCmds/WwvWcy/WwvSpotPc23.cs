/*
 * Parses one caret-separated PC23 WWV line into the inherited report by position, then runs it
 * through the shared validate, cache and publish sequence. SFI, A and K stay as text, and any hop
 * field is not read.
 */
using System;
using System.Globalization;
using System.Reflection;
using log4net;

namespace ArcEngine.ArcCmds.WwvWcy
{
    /// <summary>
    /// A WWV report received as PC23^date^hour^SFI^A^K^forecast^spotter^origin node^Hnn^.
    /// </summary>
    public sealed class WwvSpotPc23 : WwvSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            ReportCmd.Exec(cmd, _log, () => Read(cmd), ProcessSpot, () => IsDupe);
        }

        private void Read(NodeUserCmd cmd)
        {
            // A short message throws into the caller's catch.
            var splits = cmd.Rx.Msg.Split('^');
            Wwv.Dts = DateTime.ParseExact(splits[1].Trim() + " " + splits[2].Trim(), "d-MMM-yyyy H",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            Wwv.Sfi = splits[3].Trim();
            Wwv.A = splits[4].Trim();
            Wwv.K = splits[5].Trim();
            Wwv.Forecast = splits[6].Trim();
            Wwv.Spotter = splits[7].Trim();
            Wwv.SpotterNode = splits[8].Trim();
            // Only the sending connection's call here; ProcessSpot prefixes this node's call
            // before the report is cached and sent on.
            Wwv.Route = cmd.Requester.Call;
        }
    }
}

using System;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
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
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // A short message or a non-numeric value throws into the catch below.
                var splits = cmd.Rx.Msg.Split('^');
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
                if (splits.Length > 13 && splits[13].StartsWith("H", StringComparison.Ordinal))
                    Wcy.Hops = int.Parse(splits[13].Substring(1), CultureInfo.InvariantCulture);
                Wcy.Route = cmd.Requester.Call;

                var good = ProcessSpot(cmd);
                pt.Stop();

                if (good)
                {
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                    new Publisher().Process(cmd);
                }
                else if (!Wcy.IsDupe)
                {
                    _log.Warn(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Parsing exception - " + cmd.Rx.Msg + " - " + ex.Message);
            }
        }
    }
}

/*
 * Handles the heading command by taking the last word of the argument text as the other station's
 * call and replying with short-path and long-path bearings and the distance in miles and
 * kilometres. The requester's position comes from their own config after a callbook fill. The
 * target's position comes from GetArcBase, which loads the stored user config and then does a
 * callbook fill. If either position is zero, the reply is a message instead of numbers. An empty
 * argument and any exception both go to OnError, which appends an error line and runs
 * ShowHeadingHelp.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcCmds.User.Station;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowHeading : IArcCmd
    {
        /// <summary>
        /// Digit placeholders only, so each value is rounded to a whole number: 123.6 prints as
        /// 124, and a value of exactly zero prints as an empty string.
        /// </summary>
        private const string Fmt1 = "#######";

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show Heading command: " + cmd.Rx.Msg);
            var help = new ShowHeadingHelp();
            help.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                string call = cmd.Rx.GetRawMsgEnd(2).Trim();
                if (call.Length > 0)
                {
                    ShowStation.FillInUserDataFromCallBook(cmd.Requester.Om, cmd.Requester);
                    if (UtilsLatLon.IsNonZeroLatLon(cmd.Requester.Cfg.Station.Lat, cmd.Requester.Cfg.Station.Lon))
                    {
                        // Extact the other stations callsign
                        int idx = call.LastIndexOf(' ');
                        // With no space, LastIndexOf returns -1 and Substring(0) keeps the whole
                        // text. With "A B", only "B" is used.
                        string call2 = call.Substring(idx + 1).ToUpperInvariant();
                        float distanceMiles = 0;
                        float hdg = 0;

                        ArcConnect target = GetArcBase(cmd.Requester.Om, call2);
                        if (!UtilsLatLon.IsNonZeroLatLon(target.Cfg.Station.Lat, target.Cfg.Station.Lon))
                        {
                            cmd.Tx.Msg.Add("No position (Lat/Lon) is known for " + call2 + ".");
                        }
                        else
                        {
                            UtilsLatLon.CalcGeodesic(cmd.Requester.Cfg.Station.Lat, cmd.Requester.Cfg.Station.Lon, target.Cfg.Station.Lat, target.Cfg.Station.Lon, ref distanceMiles, ref hdg);
                            cmd.Tx.Msg.Add("Heading/distance to: " + call2 + "/" + GetLocation(cmd.Requester.Om, call2) + "   " +
                                           hdg.ToString(Fmt1) + " deg/" + UtilsLatLon.GetLongPathBrg(hdg).ToString(Fmt1) + " lp   " + distanceMiles.ToString(Fmt1) + " mi/" + UtilsLatLon.MilesToKm(distanceMiles).ToString(Fmt1) +
                                           " km");
                        }

                    }
                    else
                    {
                        cmd.Tx.Msg.Add("Enter your position (Lat/Lon) before using the Show/Heading command.");
                    }
                    // Runs on both position branches, so the no-position messages are published
                    // too.
                    var publish = new Publisher();
                    publish.Process(cmd);
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch (Exception)
            {
                OnError(cmd);
            }
        }

        /// <summary>
        /// Builds a throwaway connection object for the target call, loads its stored user config
        /// first, then runs the callbook fill on it.
        /// </summary>
        private ArcConnect GetArcBase(ObjectManager om, string destCall)
        {
            var station = new ArcConnect(om, destCall);
            station.Cfg = om.Caches.User.GetUserCfg(station);
            ShowStation.FillInUserDataFromCallBook(om, station);
            return station;
        }

        /// <summary>
        /// Returns the country name from the prefix table, or an empty string when the call matches
        /// no entry. For Cty values K and VE, a callbook hit appends its State in brackets, giving
        /// Country + "[" + State + "]".
        /// </summary>
        private string GetLocation(ObjectManager om, string destCall)
        {
            string loc = string.Empty;
            var cty = om.Caches.Cty.CtyInfoFromCall(destCall);
            if (cty != null)
            {
                loc = cty.Country;
            }
            if (cty != null)
            {
                if (cty.Cty == "K" || cty.Cty == "VE")
                {
                    CallbookData cd = om.Caches.UsVeCallbook.Search(destCall, cty.Cty);
                    if (cd != null)
                    {
                        loc += "[" + cd.State + "]";
                    }
                }
            }
            return loc;
        }
    }
}

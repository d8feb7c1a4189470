/*
 * Computes sunrise, sunset and three twilight times for a station and date, and sends them to the
 * requester. Exec takes the text after the command, and ParseCallAndDts pulls an optional call and
 * an optional MM-DD-YYYY date from it. The position comes from that call's stored config plus a
 * callbook fill or, with no call, from the requester's own config. GetSunCalcs then asks
 * SunCalculations.SunRiseSet for four horizon altitudes, and GetFormattedResults turns each pair
 * of hour values into UTC clock times. Wrong token counts and any exception go to OnError.
 */
using System;
using System.Globalization;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcCmds.User.Station;
using ArcEngine.ArcObjs;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowSunHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show Sun - Sunset/sunrise calculations. Examples:");
            cmd.Tx.Msg.Add("    SHow SUn  (with no argument returns the sun based on the user)");
            cmd.Tx.Msg.Add("    SHow SUn K1ABC");
            cmd.Tx.Msg.Add("    SHow/SUn K1ABC=MM-DD-YYYY");
            cmd.Tx.Msg.Add("    SHow SUn K0");
            cmd.Tx.Msg.Add("    SHow SUn K0=MM-DD-YYYY");
            cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");
            var pc = new Publisher();
            pc.Process(cmd);
        }
    }

    public sealed class ShowSun : IArcCmd
    {
        private const string Lat = "Lat: ";
        private const string Lon = "Lon: ";
        private const string ShSunPosition = "Calculation based on: ";
        private const string ShSunGtmOffset = "Hours off GMT: ";
        /// <summary>
        /// Digit placeholders before the point and four fixed decimals: 41.5 prints as "41.5000",
        /// -71.1 as "-71.1000", and 0.25 as ".2500" with no leading zero.
        /// </summary>
        private const string LatLonFormat = "###.0000";
        // Error messages
        private const string ShSunNoLatLon = "Position data not found.  Use the 'Set Station LatLon' to set your latitude and longitude.";

        // Sun calculations
        private const string ShSunIntro = "Sunrise/Sunset calculations:      Rise       Set";
        private const string ShSunNormal = "Sunrise/Sunset:               ";
        private const string ShSunCival = "Civil twilight:               ";
        private const string ShSunNautical = "Nautical twilight:            ";
        private const string ShSunAstronomical = "Astronomical twilight:        ";
        private const string ShSunAbove = "sun is always above the specified horizon";
        private const string ShSunBelow = "sun is always below the specified horizon";

        /// <summary>
        /// The error line and the help text are both added to cmd.Tx.Msg, and the help's own
        /// Publisher.Process call is the only publish on this path.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show Sun command: " + cmd.Rx.Msg);
            var help = new ShowSunHelp();
            help.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                // Two to four tokens are accepted: the bare command, or the command followed by
                // call and date text.
                if (cmd.Rx.Split.Length == 2 || cmd.Rx.Split.Length == 3 || cmd.Rx.Split.Length == 4)
                {
                    string cmdString = cmd.Rx.GetRawMsgEnd(2);
                    string call = string.Empty;
                    // The date stays at the current UTC day when the text holds no valid date.
                    DateTime dts = DateTime.UtcNow;
                    ParseCallAndDts(cmdString, ref call, ref dts);

                    if (call.Length > 0)
                    {
                        // The user's stored profile is loaded first, as SH/HEADING does; the
                        // callbook fill supplies a position it lacks.
                        var c = new ArcConnect { Call = call };
                        c.Cfg = cmd.Requester.Om.Caches.User.GetUserCfg(c);
                        ShowStation.FillInUserDataFromCallBook(cmd.Requester.Om, c);
                        double lat = c.Cfg.Station.Lat;
                        double lon = c.Cfg.Station.Lon;
                        if (UtilsLatLon.IsNonZeroLatLon(lat, lon))
                        {
                            // Longitude is passed before latitude, in the order GetSunCalcs takes
                            // them.
                            GetSunCalcs(cmd, dts.Year, dts.Month, dts.Day, lon, lat);
                            cmd.Tx.Msg.Add("   Calculation based on: " + call);
                            cmd.Tx.Msg.Add("   Lat: " + lat.ToString(LatLonFormat));
                            cmd.Tx.Msg.Add("   Lon: " + lon.ToString(LatLonFormat));
                            var cti = cmd.Requester.Om.Caches.Cty.CtyInfoFromCall(call);
                            // The GMT offset line is skipped when the prefix is unknown or its Cty
                            // is K or VE.
                            if (cti != null && cti.Cty != "K" && cti.Cty != "VE")
                            {
                                // The offset is looked up by the entry's Cty code, not by the
                                // call.
                                cmd.Tx.Msg.Add("  Hours off GMT: " + cmd.Requester.Om.Caches.Cty.GetCtyTimeOffset(cti.Cty));
                            }
                        }
                        else
                        {
                            cmd.Tx.Msg.Add(ShSunNoLatLon);
                        }
                    }
                    else
                    {
                        // With no call, the requester's own stored position is used as it is,
                        // without a callbook fill.
                        if (UtilsLatLon.IsNonZeroLatLon(cmd.Requester.Cfg.Station.Lat, cmd.Requester.Cfg.Station.Lon))
                        {
                            GetSunCalcs(cmd, dts.Year, dts.Month, dts.Day, cmd.Requester.Cfg.Station.Lon,
                                        cmd.Requester.Cfg.Station.Lat);
                            // Here the based-on line names no call.
                            cmd.Tx.Msg.Add("   Calculation based on: ");
                            cmd.Tx.Msg.Add("   Lat: " + cmd.Requester.Cfg.Station.Lat.ToString(LatLonFormat));
                            cmd.Tx.Msg.Add("   Lon: " + cmd.Requester.Cfg.Station.Lon.ToString(LatLonFormat));
                        }
                        else
                        {
                            cmd.Tx.Msg.Add(ShSunNoLatLon);
                        }
                    }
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
        /// Splits on ',' and '='. Each piece that passes IsValidDate sets the date, and every other
        /// piece replaces the call, so the last non-date piece wins. "K1ABC=MM-DD-YYYY" with real
        /// digits gives call K1ABC and that date. Empty text gives one empty piece, so call stays
        /// empty. "K1ABC=" ends with an empty piece that resets call to empty.
        /// </summary>
        private static void ParseCallAndDts(string cmd, ref string call, ref DateTime dts)
        {
            // Parse the incoming message
            string[] arr = cmd.Split(',', '=');
            for (int i = 0; i < arr.Length; i++)
            {
                if (IsValidDate(arr[i]))
                {
                    // The parts are read in month-day-year order, whatever the current culture.
                    string[] parts = arr[i].Split('-');
                    dts = new DateTime(Convert.ToInt32(parts[2]), Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]));
                }
                else
                {
                    // Trimmed and upper-cased, so " k1abc " becomes "K1ABC".
                    call = arr[i].Trim().ToUpper();
                }
            }
        }

        /// <summary>
        /// True only for three numeric parts in month-day-year order, with month 1 to 12, day 1 to
        /// 31 and year 1901 to 2999. The day is not checked against the month's length. Such input
        /// reaches the DateTime constructor, and any exception there falls through to OnError.
        /// </summary>
        private static bool IsValidDate(string date)
        {
            string[] arr = date.Split('-');
            if (arr.Length == 3 && UtilsNumeric.IsNumeric(arr[0]) && UtilsNumeric.IsNumeric(arr[1]) && UtilsNumeric.IsNumeric(arr[2]))
            {
                int mm = Convert.ToInt32(arr[0]);
                int dd = Convert.ToInt32(arr[1]);
                int yyyy = Convert.ToInt32(arr[2]);
                if (mm > 0 && mm < 13 && dd > 0 && dd < 32 && yyyy > 1900 && yyyy < 3000)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a header and four rows to the reply. Each row calls SunRiseSet once with its own
        /// horizon altitude and formats the resulting pair of times.
        /// </summary>
        private static void GetSunCalcs(NodeUserCmd cmd, int year, int month, int day, double lon, double lat)
        {
            cmd.Tx.Msg.Add("   " + ShSunIntro);
            cmd.Tx.Msg.Add("   " + ShSunNormal + GetNormalSunCalcs(year, month, day, lon, lat, cmd.Requester));
            cmd.Tx.Msg.Add("   " + ShSunCival + GetCivalSunCalcs(year, month, day, lon, lat, cmd.Requester));
            cmd.Tx.Msg.Add("   " + ShSunNautical + GetNauticalSunCalcs(year, month, day, lon, lat, cmd.Requester));
            cmd.Tx.Msg.Add("   " + ShSunAstronomical + GetAstronomicalSunCalcs(year, month, day, lon, lat, cmd.Requester));
        }

        private static string GetNormalSunCalcs(int year, int month, int day, double lon, double lat, ArcConnect sender)
        {
            double trise = 0;
            double tset = 0;
            // The sunrise row is the only one that passes true as SunRiseSet's boolean argument.
            // The twilight rows pass false with altitudes of -6, -12 and -18.
            const double altitude = -0.5833333333333334;
            int iResult = SunCalculations.SunRiseSet(year, month, day, lon, lat, altitude, true, ref trise, ref tset);
            return GetFormattedResults(iResult, trise, tset, sender);
        }

        private static string GetCivalSunCalcs(int year, int month, int day, double lon, double lat, ArcConnect sender)
        {
            double trise = 0;
            double tset = 0;
            const double altitude = -6; // Civil twilight
            int iResult = SunCalculations.SunRiseSet(year, month, day, lon, lat, altitude, false, ref trise, ref tset);
            return GetFormattedResults(iResult, trise, tset, sender);
        }

        private static string GetNauticalSunCalcs(int year, int month, int day, double lon, double lat, ArcConnect sender)
        {
            double trise = 0;
            double tset = 0;
            const double altitude = -12; // Nautical twilight
            int iResult = SunCalculations.SunRiseSet(year, month, day, lon, lat, altitude, false, ref trise, ref tset);
            return GetFormattedResults(iResult, trise, tset, sender);
        }

        private static string GetAstronomicalSunCalcs(int year, int month, int day, double lon, double lat, ArcConnect sender)
        {
            double trise = 0;
            double tset = 0;
            const double altitude = -18;// Astronomical twilight
            int iResult = SunCalculations.SunRiseSet(year, month, day, lon, lat, altitude, false, ref trise, ref tset);
            return GetFormattedResults(iResult, trise, tset, sender);
        }

        /// <summary>
        /// A result of 1 or -1 returns the always-above or always-below message in place of times.
        /// Any other value is treated as success and the two hour values are formatted.
        /// </summary>
        private static string GetFormattedResults(int iResult, double trise, double tset, ArcConnect sender)
        {
            if (iResult == 1)
            {
                return ShSunAbove;
            }
            if (iResult == -1)
            {
                return ShSunBelow;
            }

            // Adjust results
            if (trise < 0)
            {
                // One step of 24 is added or removed, bringing -1.25 to 22.75 and 25.5 to 1.5. A
                // value of exactly 24 is left alone and later prints as 24:00Z.
                trise += 24;
            }
            if (tset < 0)
            {
                tset += 24;
            }
            if (trise > 24)
            {
                trise -= 24;
            }
            if (tset > 24)
            {
                tset -= 24;
            }

            // Format the results
            string hoursMinRise = ((int)trise).ToString("00", CultureInfo.InvariantCulture) + ":" +
                                  Math.Abs(((int)((trise - (int)trise) * 60))).ToString("00", CultureInfo.InvariantCulture) + "Z";
            // Hours and minutes are truncated, not rounded: 22.75 gives "22:45Z" and 6.999 gives
            // "06:59Z".
            string hoursMinSet = ((int)tset).ToString("00", CultureInfo.InvariantCulture) + ":" + Math.Abs(((int)((tset - (int)tset) * 60))).ToString("00", CultureInfo.InvariantCulture) + "Z";
            // Time rows get three leading spaces, while the always-above and always-below messages
            // are returned without them.
            return "   " + hoursMinRise + "       " + hoursMinSet;
        }
    }
}

/*
 * Parses and stores the requester's position from the text after the third token, upper-cased.
 * Doubled spaces are collapsed, then the text is split on single spaces. Two items are read as
 * signed decimal degrees; six items are treated as the degrees, minutes and hemisphere form and
 * passed to the shared lat/lon converter. Either way both values go into the station config, the
 * cached user is upserted and a confirmation is published. Any other item count, a non-numeric
 * decimal pair or an exception goes to OnError, which publishes through the help command.
 */
using System;
using System.Globalization;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationLatLon : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station LatLon command: " + cmd.Rx.Msg);
            SetStationLatLonHelp showHelp = new SetStationLatLonHelp();
            showHelp.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                if (cmd.Rx.Split.Length > 3)
                {
                    string location = cmd.Rx.GetMsgEnd(3).ToUpperInvariant();

                    // Replace 2 spaces with 1
                    location = location.Replace("  ", " ");

                    // Eliminate other unwanted spaces
                    location = location.Replace("  ", " ");

                    // The two Replace passes shrink a run of up to four spaces to one, e.g. three
                    // spaces become two and then one, so stray gaps do not add empty items to the
                    // count below.
                    string[] items = location.Split(' ');

                    Publish.Publisher output = new Publish.Publisher();
                    // The item count selects the format: "30.6667 -97.76667" gives two items, "30
                    // 40 N 97 46 W" gives six.
                    switch (items.Length)
                    {
                        // Latitude, Longitude in decimal fractions of a degree
                        case 2:
                            if (UtilsNumeric.IsFloat(items[0]) && UtilsNumeric.IsFloat(items[1]))
                            {
                                // Invariant-culture parsing makes the period the decimal separator
                                // whatever the server locale; each double is narrowed to float for
                                // storage.
                                float lat = (float)Convert.ToDouble(items[0], CultureInfo.InvariantCulture);
                                float lon = (float)Convert.ToDouble(items[1], CultureInfo.InvariantCulture);
                                cmd.Requester.Cfg.Station.Lat = lat;
                                cmd.Requester.Cfg.Station.Lon = lon;
                                cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                                // "###.0000" prints four decimals with optional leading digits, so
                                // -97.76667 echoes as -97.7667 and 0.5 as .5000.
                                cmd.Tx.Msg.Add("Latitude set to: " + cmd.Requester.Cfg.Station.Lat.ToString("###.0000", CultureInfo.InvariantCulture)
                                    + "   Longitude set to: " + cmd.Requester.Cfg.Station.Lon.ToString("###.0000", CultureInfo.InvariantCulture));

                                output.Process(cmd);
                            }
                            else
                            {
                                OnError(cmd);
                            }
                            break;
                        // Latitude, Longitude in NS DD MM EW DD MM format
                        case 6:
                            {
                                // The whole location string, not the split items, is passed to the
                                // converter, once for latitude (true) and once for longitude
                                // (false); the confirmation echoes that text rather than the
                                // converted numbers.
                                float lat = UtilsLatLon.LatLonStringToFloat(location, true);
                                float lon = UtilsLatLon.LatLonStringToFloat(location, false);
                                cmd.Requester.Cfg.Station.Lat = lat;
                                cmd.Requester.Cfg.Station.Lon = lon;
                                cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                                cmd.Tx.Msg.Add("Lat/Lon location set to: " + location);

                                output.Process(cmd);
                                break;
                            }

                        // otherwise
                        default:
                            OnError(cmd);
                            break;
                    }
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
    }
}

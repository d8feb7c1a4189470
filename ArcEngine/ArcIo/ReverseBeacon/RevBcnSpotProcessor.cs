/*
 * ProcessSpots parses a feed reply into spots sorted by numeric id. For each spot it records the
 * id, builds a NodeUserCmd whose received text carries the spot's fields, and lets DxSpotRevBcnWeb
 * handle it. It publishes through Publisher only when that step accepts the spot. Parse needs no
 * instance state, and Text turns each raw JSON field into a string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Dx;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using log4net;

namespace ArcEngine.ArcIo.ReverseBeacon
{
    /// <summary>
    /// Turns one reply of the reverse-beacon web feed into DX spots. The reply is JSON with a
    /// "spots" object whose keys are spot ids and whose values are
    /// [spotter, freq, call, snr, wpm, type, utc]. Spots are handled in id order; LastSpotId is
    /// the highest id seen, to ask the feed for newer spots only.
    /// </summary>
    internal sealed class RevBcnSpotProcessor
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal string LastSpotId { get; private set; }

        internal void ProcessSpots(ArcConnect connect, string msg)
        {
            List<RevBcnSpot> spots;
            try
            {
                // An unreadable reply is logged and dropped whole, and LastSpotId keeps its
                // earlier value.
                spots = Parse(msg);
            }
            catch (Exception e)
            {
                _log.Warn("Reverse beacon reply not readable: " + e.Message);
                return;
            }
            foreach (var spot in spots)
            {
                // Set before DxSpotRevBcnWeb runs, so a rejected spot still advances the id; with
                // ascending order it ends as the highest id.
                LastSpotId = spot.Id;
                // Spotter, frequency, call and time are joined by single spaces, e.g. Freq
                // "14025.0" and Utc "1234z 14 Dec" appear as "... 14025.0 ... 1234z 14 Dec".
                var cmd = new NodeUserCmd(connect) { Rx = { Msg = spot.Spotter + " " + spot.Freq + " " + spot.Call + " " + spot.Utc } };
                var dx = new DxSpotRevBcnWeb();
                if (dx.Process(cmd, spot)) new Publisher().Process(cmd);
            }
        }

        internal static List<RevBcnSpot> Parse(string msg)
        {
            var spots = new List<RevBcnSpot>();
            // Blank input gives an empty list without calling the serializer.
            if (string.IsNullOrWhiteSpace(msg)) return spots;
            // A root that is an array or a scalar fails the cast, so the reply yields no spots.
            var root = new JavaScriptSerializer().DeserializeObject(msg) as Dictionary<string, object>;
            object value;
            if (root == null || !root.TryGetValue("spots", out value)) return spots;
            var items = value as Dictionary<string, object>;
            if (items == null) return spots;
            foreach (var item in items)
            {
                long id;
                var fields = item.Value as IList;
                // Non-integer keys, values that aren't arrays and arrays with fewer than seven
                // fields are skipped; fields past the seventh are ignored.
                if (!long.TryParse(item.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    || fields == null || fields.Count < 7) continue;
                spots.Add(new RevBcnSpot
                {
                    Id = item.Key,
                    Spotter = Text(fields[0]),
                    Freq = Text(fields[1]),
                    Call = Text(fields[2]),
                    Snr = Text(fields[3]),
                    Wpm = Text(fields[4]),
                    T = Text(fields[5]),
                    Utc = Text(fields[6])
                });
            }
            // Numeric order puts "100" after "99", where string order would put it first;
            // long.Parse can't fail because every key passed TryParse.
            return spots.OrderBy(s => long.Parse(s.Id, CultureInfo.InvariantCulture)).ToList();
        }

        private static string Text(object value)
        {
            // Null JSON values become empty strings; numbers use invariant culture, so 14025.5
            // stays "14025.5".
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

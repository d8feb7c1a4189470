using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ArcEngine.Api
{
    /// <summary>
    /// Builds the spotters directory from the live DX cache: one entry per spotter with the time
    /// it was last heard, its spot sources (HUMAN, CW for CW/RTTY skimmers, FT for FT4/FT8
    /// skimmers) and its country, continent and state from its newest spot. The newest 2048
    /// spotters are listed.
    /// </summary>
    static class ApiSpotterDirectory
    {
        private const int Human = 1, Cw = 2, Ft = 4;
        private static readonly string[] Columns = { "DtsRx", "Spotter", "SpotterCty", "SpotterCont", "SpotterState", "Skimmer", "Mode" };

        internal static ApiSpotters Copy(DataTable table)
        {
            var captured = DateTime.UtcNow;
            var rows = new List<object[]>();
            // The row lock is waited for at most 100 ms; values are copied under it and grouped
            // afterwards.
            if (!Monitor.TryEnter(table.Rows.SyncRoot, 100)) throw new ApiRecentSpotScanException("cache_lock_timeout");
            try
            {
                int[] indices = Columns.Select(c => table.Columns[c].Ordinal).ToArray();
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;
                    rows.Add(indices.Select(i => row[i]).ToArray());
                }
            }
            finally { Monitor.Exit(table.Rows.SyncRoot); }

            var spotters = new Dictionary<string, ApiSpotter>(StringComparer.OrdinalIgnoreCase);
            var lastSeen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var values in rows)
            {
                string call = Text(values[1], 32);
                if (call.Length == 0 || values[0] == DBNull.Value) continue;
                DateTime seen = (DateTime)values[0];
                if (seen.Kind == DateTimeKind.Local) seen = seen.ToUniversalTime();
                ApiSpotter spotter;
                if (!spotters.TryGetValue(call, out spotter))
                {
                    spotter = new ApiSpotter { Callsign = call };
                    spotters.Add(call, spotter);
                    lastSeen.Add(call, DateTime.MinValue);
                }
                spotter.Kinds |= Kind(values[5], call, Text(values[6], 16));
                if (seen >= lastSeen[call])
                {
                    lastSeen[call] = seen;
                    spotter.Country = Text(values[2], 16);
                    spotter.Continent = Text(values[3], 2);
                    spotter.State = Text(values[4], 16);
                }
            }
            var result = new ApiSpotters { CapturedUtc = ApiTime.Utc(captured) };
            foreach (var spotter in spotters.Values.OrderByDescending(s => lastSeen[s.Callsign]).ThenBy(s => s.Callsign, StringComparer.Ordinal))
            {
                if (result.Spotters.Count == result.Limit) { result.Truncated = true; break; }
                spotter.LastSeenUtc = ApiTime.Utc(DateTime.SpecifyKind(lastSeen[spotter.Callsign], DateTimeKind.Utc));
                spotter.Sources = Sources(spotter.Kinds);
                result.Spotters.Add(spotter);
            }
            return result;
        }

        /// <summary>
        /// A spot is a skimmer spot when its Skimmer flag is set or the spotter ends with "-#", as
        /// for the recent-spots endpoint.
        /// </summary>
        private static int Kind(object skimmer, string spotter, string mode)
        {
            bool isSkimmer = (skimmer != DBNull.Value && Convert.ToBoolean(skimmer, CultureInfo.InvariantCulture))
                || spotter.EndsWith("-#", StringComparison.OrdinalIgnoreCase);
            if (!isSkimmer) return Human;
            mode = mode.ToUpperInvariant();
            return mode == "FT4" || mode == "FT8" ? Ft : Cw;
        }

        private static string Sources(int kinds)
        {
            var names = new List<string>();
            if ((kinds & Human) != 0) names.Add("HUMAN");
            if ((kinds & Cw) != 0) names.Add("CW");
            if ((kinds & Ft) != 0) names.Add("FT");
            return string.Join(",", names);
        }

        private static string Text(object value, int max)
        {
            string text = value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return text.Length > max ? text.Substring(0, max) : text;
        }
    }
}

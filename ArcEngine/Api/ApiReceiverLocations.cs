/*
 * Resolves a spotter callsign to a receiver location by trying, in order, a sysop CSV, an RBN CSV,
 * a per-call cache, the caller's profile lookup and, for K and VE entities only, a callbook
 * lookup. Both CSV files are reloaded inside Resolve at most every two minutes, and each reload
 * empties the cache. All table and cache access happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
namespace ArcEngine.Api
{
    internal sealed class ApiReceiverLocations
    {
        private readonly string directory; private readonly Func<string, ApiReceiverLocation> profile; private readonly Func<string, string> callbookEntity; private readonly Func<string, string, ApiReceiverLocation> callbook;
        private readonly object gate = new object(); private readonly Dictionary<string, ApiReceiverLocation> cache = new Dictionary<string, ApiReceiverLocation>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, ApiReceiverLocation> overrides = new Dictionary<string, ApiReceiverLocation>(StringComparer.OrdinalIgnoreCase), receivers = new Dictionary<string, ApiReceiverLocation>(StringComparer.OrdinalIgnoreCase);
        private DateTime expires;
        internal ApiReceiverLocations(string directory, Func<string, ApiReceiverLocation> profile, Func<string, string> callbookEntity, Func<string, string, ApiReceiverLocation> callbook)
        { this.directory = directory; this.profile = profile; this.callbookEntity = callbookEntity; this.callbook = callbook; }
        /// <summary>
        /// Upper-cases the call, then strips a trailing "-#" and then a one- or two-digit SSID, so
        /// "w1aw-7-#" becomes "W1AW".
        /// </summary>
        internal static string BaseCall(string call)
        {
            call = (call ?? "").Trim().ToUpperInvariant(); if (call.EndsWith("-#", StringComparison.Ordinal)) call = call.Substring(0, call.Length - 2);
            return Regex.Replace(call, @"-\d{1,2}$", "");
        }
        /// <summary>
        /// Decodes a 4-, 6- or 8-character Maidenhead locator and returns the centre of its square,
        /// or null for any other shape. For "FN31", longitude is 5*20-180+3*2 = -74 and latitude is
        /// 13*10-90+1 = 41, so the centre of the 2 by 1 degree square is -73, 41.5. Each further
        /// pair of characters divides the cell by 24 and then by 10.
        /// </summary>
        internal static ApiReceiverLocation FromGrid(string grid, string source, bool approximate)
        {
            grid = (grid ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(grid, @"\A[A-R]{2}[0-9]{2}(?:[A-X]{2}(?:[0-9]{2})?)?\z")) return null;
            double lon = (grid[0] - 65) * 20 - 180 + (grid[2] - 48) * 2, lat = (grid[1] - 65) * 10 - 90 + (grid[3] - 48);
            double lonSize = 2, latSize = 1;
            if (grid.Length >= 6)
            { lonSize /= 24; latSize /= 24; lon += (grid[4] - 65) * lonSize; lat += (grid[5] - 65) * latSize; }
            if (grid.Length == 8)
            { lonSize /= 10; latSize /= 10; lon += (grid[6] - 48) * lonSize; lat += (grid[7] - 48) * latSize; }
            return new ApiReceiverLocation { Grid = grid, Latitude = lat + latSize / 2, Longitude = lon + lonSize / 2, Source = source,
                Precision = source + "; " + grid.Length.ToString(CultureInfo.InvariantCulture) + "-character grid centre", Approximate = approximate };
        }
        /// <summary>
        /// Reads callsign,grid lines into a table. A missing file or a file over 2 MiB gives an
        /// empty table, and only the first 8192 lines are read. Comment, blank and malformed lines
        /// are skipped, and a later line for the same call replaces an earlier one. Every entry is
        /// stamped with the file's write time.
        /// </summary>
        private static Dictionary<string, ApiReceiverLocation> Load(string path, string source)
        {
            Dictionary<string, ApiReceiverLocation> result = new Dictionary<string, ApiReceiverLocation>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return result;
            FileInfo info = new FileInfo(path); if (info.Length > 2097152L) return result;
            int line = 0;
            foreach (string raw in File.ReadLines(path))
            {
                if (++line > 8192) break;
                if (raw.StartsWith("#", StringComparison.Ordinal) || raw.Trim().Length == 0) continue;
                string[] parts = raw.Split(',');
                if (parts.Length != 2) continue;
                string callsign = parts[0].Trim().ToUpperInvariant();
                if (!Regex.IsMatch(callsign, @"\A[A-Z0-9][A-Z0-9/#-]{0,31}\z")) continue;
                ApiReceiverLocation location = FromGrid(parts[1], source, false);
                if (location != null) { location.UpdatedUtc = ApiTime.Utc(info.LastWriteTimeUtc); result[callsign] = location; }
            }
            return result;
        }
        internal ApiReceiverLocation Resolve(string call)
        {
            call = (call ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(call, @"\A[A-Z0-9][A-Z0-9/#-]{0,31}\z")) return null;
            // If the lock stays busy for 50 ms, the caller gets null, and that null is not cached.
            if (!System.Threading.Monitor.TryEnter(gate, 50)) return null;
            try
            {
                if (DateTime.UtcNow >= expires)
                {
                    // A failed load empties the previous table rather than keeping its old
                    // entries. The cache is also cleared, so profile and callbook answers are
                    // looked up again after each reload.
                    try { overrides = Load(Path.Combine(directory, "SpotterLocations.csv"), "Sysop receiver grid"); } catch { overrides.Clear(); }
                    try { receivers = Load(Path.Combine(directory, "RbnSpotterLocations.csv"), "RBN receiver grid"); } catch { receivers.Clear(); }
                    cache.Clear(); expires = DateTime.UtcNow.AddMinutes(2);
                }
                ApiReceiverLocation found;
                if (overrides.TryGetValue(call, out found)) return found;
                // RBN entries serve only calls ending in "-#", matched first without that suffix
                // and then with it. Sysop overrides apply to any call.
                if (call.EndsWith("-#", StringComparison.Ordinal) && receivers.TryGetValue(call.Substring(0, call.Length - 2), out found)) return found;
                if (receivers.TryGetValue(call, out found) && call.EndsWith("-#", StringComparison.Ordinal)) return found;
                if (cache.TryGetValue(call, out found)) return found;
                try { found = profile == null ? null : profile(call); } catch { found = null; }
                if (found == null && callbook != null)
                {
                    string baseCall = BaseCall(call);
                    // Calls with "/" or a suffix fail this pattern and skip the callbook. Only the
                    // entities "K" and "VE" are passed on.
                    if (Regex.IsMatch(baseCall, @"\A[A-Z0-9]{3,16}\z"))
                        try { string entity = callbookEntity(baseCall); if (entity == "K" || entity == "VE") found = callbook(baseCall, entity); } catch { found = null; }
                }
                if (cache.Count >= 4096) cache.Clear();
                // Null results are cached too, so a call with no location is not looked up again
                // until the next reload or until the cache reaches 4096 entries and is emptied.
                cache[call] = found;
                return found;
            }
            finally { System.Threading.Monitor.Exit(gate); }
        }
    }
}

/*
 * Serves spot reads from an in-memory DataTable cache in two ways. Read pages through short-lived
 * snapshots: each holds up to 5000 spots fetched by the provider for one query window, new
 * requests share it for 5 seconds, and clients paging by snapshot id can use it for 30 seconds,
 * with at most 8 kept. Copy builds a spot array from the table by walking it newest-first in
 * 512-row chunks under the rows' SyncRoot lock, pre-filtering raw rows with Candidate and
 * projecting them with Project once the lock is released. ReadObservations streams rows in
 * ObservationSequence order after a cursor, so each call resumes where the previous one stopped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ArcShared;

namespace ArcEngine.Api
{
    sealed class ApiRecentSpots
    {
        /// <summary>
        /// Order matters: Project reads values by position in this order (0 Dts through 14
        /// SkimValid) with Grid appended at 15, and Candidate uses the same positions through its
        /// indices array.
        /// </summary>
        static readonly string[] Columns = new[] { "Dts", "DtsRx", "Freq", "Call", "Spotter", "SpotterNode", "Cty", "SpotterCty", "SpotterCont", "SpotterState", "Comment", "Mode", "Skimmer", "SkimDupe", "SkimValid" };
        /// <summary>
        /// gate guards only the snapshots list; the provider is called outside it.
        /// </summary>
        readonly Func<ApiSpotQuery, ApiSpot[]> provider; readonly Func<DateTime> clock; readonly object gate = new object();
        /// <summary>
        /// Kept in insertion order, so index 0 is the oldest entry.
        /// </summary>
        readonly List<Snapshot> snapshots = new List<Snapshot>();
        /// <summary>
        /// A null provider is accepted, but Read throws InvalidOperationException once it needs a
        /// fresh snapshot.
        /// </summary>
        internal ApiRecentSpots(Func<ApiSpotQuery, ApiSpot[]> provider, Func<DateTime> clock = null) { this.provider = provider; this.clock = clock ?? (() => DateTime.UtcNow); }
        internal ApiSpots Read(ApiSpotQuery query)
        {
            string windowKey = query.WindowKey(); Snapshot snap;
            lock (gate)
            {
                var now = clock();
                // Drops snapshots that are 30 seconds old or more, and any dated after now, which
                // happens if the clock moved backwards.
                snapshots.RemoveAll(s => now < s.Created || now - s.Created >= TimeSpan.FromSeconds(30));
                // A snapshot id pins paging to one capture; a pruned snapshot or a changed window
                // key fails, so later pages never mix two captures.
                if (query.SnapshotId != null)
                {
                    snap = snapshots.Find(s => s.Id == query.SnapshotId);
                    if (snap == null || snap.WindowKey != windowKey) throw new ArgumentException("Recent snapshot expired; restart pagination.");
                }
                else
                {
                    // Without an id, the newest snapshot of the same window is shared only while
                    // it is under 5 seconds old.
                    snap = snapshots.FindLast(s => s.WindowKey == windowKey);
                    if (snap != null && now - snap.Created >= TimeSpan.FromSeconds(5)) snap = null;
                }
            }
            if (snap == null)
            {
                if (provider == null) throw new InvalidOperationException();
                // capturedUtc is read before the provider runs, so Created marks the start of the
                // capture.
                var capturedUtc = clock(); var fresh = provider(query);
                if (fresh == null || fresh.Length > 5000) throw new InvalidOperationException();
                lock (gate)
                {
                    var now = clock();
                    snapshots.RemoveAll(s => now < s.Created || now - s.Created >= TimeSpan.FromSeconds(30));
                    // Re-checks under the lock because another request may have stored a fresh
                    // snapshot of this window while the provider ran; that snapshot is then kept
                    // and this request's result is dropped, so concurrent readers end up on one
                    // id.
                    snap = snapshots.FindLast(s => s.WindowKey == windowKey && now - s.Created < TimeSpan.FromSeconds(5));
                    if (snap == null)
                    {
                        snap = new Snapshot { Created = capturedUtc, Spots = fresh, WindowKey = windowKey };
                        if (snapshots.Count == 8) snapshots.RemoveAt(0);
                        snapshots.Add(snap);
                    }
                }
            }
            // A full 5000-spot capture may have stopped short of older matches, which WindowFull
            // reports.
            ApiSpots response = new ApiSpots { History = "recent", WindowScope = "matching", Snapshot = snap.Id, CapturedUtc = ApiTime.Utc(snap.Created), WindowFull = snap.Spots.Length == 5000 };
            int matches = 0; HashSet<string> skimmers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var spot in snap.Spots)
            {
                if (!query.Matches(spot)) continue;
                // Only the first spot per skimmer key is kept, and spots with a null key are never
                // dropped; this runs before Offset, so every page of one snapshot counts the same
                // sequence.
                if (query.DistinctSkimmers)
                {
                    var skimmer = ApiSpotPresentation.SkimmerKey(spot);
                    if (skimmer != null && !skimmers.Add(skimmer)) continue;
                }
                // Example: Offset 100 and Limit 50 skip matches 0 to 99, add 100 to 149, and match
                // 150 sets HasMore and ends the loop.
                if (matches++ < query.Offset) continue;
                if (response.Spots.Count < query.Limit) response.Spots.Add(spot);
                else { response.HasMore = true; break; }
            }
            return response;
        }
        /// <summary>
        /// Null text becomes empty.
        /// </summary>
        static string Text(object value, int max) { string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""; return text.Length > max ? text.Substring(0, max) : text; }
        /// <summary>
        /// DBNull counts as false.
        /// </summary>
        static bool Flag(object value) { return !ReferenceEquals(value, DBNull.Value) && Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Pre-filters raw values while the table lock is held, so rows that cannot match are never
        /// projected; it uses the same truncation lengths and skimmer rule as Project, and Copy
        /// still applies query.Matches to the projected spot.
        /// </summary>
        static bool Candidate(DataRow row, int[] indices, ApiSpotQuery query)
        {
            // Spot times of Local kind are converted so comparison with SinceUtc is in UTC; other
            // kinds are taken as UTC.
            if (query.SinceUtc.HasValue) { DateTime spotTime = (DateTime)row[indices[0]]; if (spotTime.Kind == DateTimeKind.Local) spotTime = spotTime.ToUniversalTime(); if (spotTime < query.SinceUtc.Value) return false; }
            double frequency = Convert.ToDouble(row[indices[2]], System.Globalization.CultureInfo.InvariantCulture);
            if (double.IsNaN(frequency) || double.IsInfinity(frequency) || frequency <= 0) return false;
            if (query.MinKhz.HasValue && frequency < query.MinKhz.Value) return false;
            if (query.MaxKhz.HasValue && frequency > query.MaxKhz.Value) return false;
            if (query.Bands != null && !query.Bands.Contains(ApiSpotPresentation.Band(frequency))) return false;
            if (query.Spotters != null && !query.Spotters.Contains(Text(row[indices[4]], 32))) return false;
            if (query.SpotterStates != null && !query.SpotterStates.Contains(Text(row[indices[9]], 16))) return false;
            if (query.SpotterContinents != null && !query.SpotterContinents.Contains(Text(row[indices[8]], 2))) return false;
            if (query.SpotterCountries != null && !query.SpotterCountries.Contains(Text(row[indices[7]], 16))) return false;
            if (query.ExcludedCountries != null && query.ExcludedCountries.Contains(Text(row[indices[6]], 16))) return false;
            if (!query.CallsignMatches(Text(row[indices[3]], 32))) return false;
            if (query.Modes != null && !query.Modes.Contains(Text(row[indices[11]], 16))) return false;
            return query.Source == null || query.Source == (Flag(row[indices[12]]) || Convert.ToString(row[indices[4]], System.Globalization.CultureInfo.InvariantCulture).EndsWith("-#", StringComparison.OrdinalIgnoreCase) ? "skimmer" : "human");
        }
        internal static ApiSpot[] Copy(DataTable table, ApiSpotQuery query = null)
        {
            // A null query is replaced by a default ApiSpotQuery, and budget caps the whole scan
            // at 2000 ms across all chunks.
            query = query ?? new ApiSpotQuery(); List<ApiSpot> result = new List<ApiSpot>(); Stopwatch budget = Stopwatch.StartNew();
            // anchor is the row just below the last chunk; the next chunk starts at that row's
            // current index, so rows appended meanwhile do not shift the scan.
            DataRow anchor = null; bool started = true; bool exhausted = false; int[] indices = null;
            while (!exhausted && result.Count < 5000)
            {
                if (budget.ElapsedMilliseconds >= 2000) throw new ApiRecentSpotScanException("time_budget");
                List<object[]> candidates = new List<object[]>();
                // Waits at most 100 ms for the rows lock, then fails the scan instead of blocking.
                if (!Monitor.TryEnter(table.Rows.SyncRoot, 100)) throw new ApiRecentSpotScanException("cache_lock_timeout");
                try
                {
                    int start;
                    // Ordinals are resolved once, on the first chunk, and the scan begins at the
                    // newest (last) row; later chunks fail if the anchor row has left the table.
                    if (started) { indices = Columns.Select(c => table.Columns[c].Ordinal).ToArray(); start = table.Rows.Count - 1; started = false; }
                    else { start = table.Rows.IndexOf(anchor); if (start < 0) throw new ApiRecentSpotScanException("scan_anchor_evicted"); }
                    // A chunk covers up to 512 rows; with 1200 rows the chunks are 1199 to 688,
                    // 687 to 176, then 175 to 0.
                    int end = Math.Max(0, start - 511);
                    for (int i = start; i >= end; i--)
                    {
                        DataRow row = table.Rows[i];
                        if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached && Candidate(row, indices, query))
                        {
                            // Values are copied under the lock so projection can run after it is
                            // released; Grid is taken by name and is empty when the table lacks
                            // that column.
                            object[] values = new object[indices.Length + 1]; values[indices.Length] = table.Columns.Contains("Grid") ? row["Grid"] : "";
                            for (int j = 0; j < indices.Length; j++) values[j] = row[indices[j]];
                            candidates.Add(values);
                        }
                    }
                    exhausted = end == 0; anchor = exhausted ? null : table.Rows[end - 1];
                }
                finally { Monitor.Exit(table.Rows.SyncRoot); }
                // The 5000 cap can end the scan in the middle of a chunk.
                foreach (object[] values in candidates)
                {
                    if (budget.ElapsedMilliseconds >= 2000) throw new ApiRecentSpotScanException("time_budget");
                    ApiSpot spot = Project(values);
                    if (spot != null && query.Matches(spot)) result.Add(spot);
                    if (result.Count == 5000) break;
                }
                if (!exhausted) System.Threading.Thread.Yield();
            }
            // The fixed-width UTC strings from ApiTime.Utc make ordinal descending order the same
            // as newest received first.
            return result.OrderByDescending(spot => spot.ReceivedUtc, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Returns null when the frequency is not a positive finite number.
        /// </summary>
        static ApiSpot Project(object[] row)
        {
            double frequency = Convert.ToDouble(row[2], System.Globalization.CultureInfo.InvariantCulture);
            if (double.IsNaN(frequency) || double.IsInfinity(frequency) || frequency <= 0) return null;
            string spotter = Convert.ToString(row[4], System.Globalization.CultureInfo.InvariantCulture) ?? "";
            ApiSpot spot = new ApiSpot { TimeUtc = ApiTime.Utc((DateTime)row[0]), ReceivedUtc = ApiTime.Utc((DateTime)row[1]), FrequencyKhz = frequency, Callsign = Text(row[3], 32), Spotter = Text(row[4], 32), SpotterNode = Text(row[5], 32), Country = Text(row[6], 16), SpotterCountry = Text(row[7], 16), SpotterContinent = Text(row[8], 2), SpotterState = Text(row[9], 16), Comment = Text(row[10], 1024), StoredMode = Text(row[11], 16) };
            // Mode is set last, after every field of the spot passed to it is filled.
            spot.Source = Flag(row[12]) || spotter.EndsWith("-#", StringComparison.OrdinalIgnoreCase) ? "skimmer" : "human"; spot.SkimmerDuplicate = Flag(row[13]); spot.SkimValid = Flag(row[14]); spot.Grid = Text(row[15], 8); spot.Mode = ApiSpotPresentation.Mode(spot); return spot;
        }
        internal static ApiSpotObservations ReadObservations(DataTable table, Guid epoch, Func<long> highWatermark, ApiSpotQuery query, string cursor)
        {
            // The window hash is SHA-256 of the UTF-8 window key in unpadded base64url (43
            // characters), tying a cursor to the query it was issued for.
            string epochText = epoch.ToString("N"); string windowHash; using (SHA256 hasher = SHA256.Create()) windowHash = Convert.ToBase64String(hasher.ComputeHash(Encoding.UTF8.GetBytes(query.WindowKey()))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            long last = 0;
            if (cursor != null)
            {
                // The longest valid cursor is 32 + 1 + 19 digits + 1 + 43 = 96 characters, so
                // anything longer is malformed.
                if (cursor.Length > 96) throw new ArgumentException();
                string[] parts = cursor.Split('.'); Guid cursorEpoch;
                // NumberStyles.None rejects signs and spaces; a hash mismatch means the query
                // changed, which is treated as a bad argument, not a gap.
                if (parts.Length != 3 || !Guid.TryParseExact(parts[0], "N", out cursorEpoch) || !long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out last) || parts[2] != windowHash) throw new ArgumentException();
                // A different epoch means the sequence numbers no longer apply.
                if (cursorEpoch != epoch) throw new ApiObservationGapException();
            }
            List<object[]> rows = new List<object[]>();
            if (!Monitor.TryEnter(table.Rows.SyncRoot, 100)) throw new InvalidOperationException();
            long current;
            try
            {
                // The watermark is read under the rows lock so it agrees with the rows read. With
                // no cursor, reading starts at the current watermark, so the first call returns no
                // observations, only a cursor pointing at the present.
                current = highWatermark(); if (cursor == null) last = current;
                if (last > current) throw new ApiObservationGapException();
                if (last < current)
                {
                    int sequence = table.Columns["ObservationSequence"].Ordinal; int start = 0, end = table.Rows.Count;
                    // Binary search for the first row whose sequence exceeds last, relying on rows
                    // being in ascending ObservationSequence order.
                    while (start < end) { int mid = start + (end - start) / 2; if ((long)table.Rows[mid][sequence] <= last) start = mid + 1; else end = mid; }
                    int[] indices = Columns.Select(c => table.Columns[c].Ordinal).ToArray(); int grid = table.Columns.Contains("Grid") ? table.Columns["Grid"].Ordinal : -1;
                    // Takes at most 512 rows, and only the unbroken run last+1, last+2 and so on;
                    // any jump ends it.
                    for (int i = start; i < table.Rows.Count && rows.Count < 512; i++)
                    {
                        DataRow row = table.Rows[i]; if ((long)row[sequence] != last + rows.Count + 1) break;
                        object[] values = new object[indices.Length + 1]; for (int j = 0; j < indices.Length; j++) values[j] = row[indices[j]]; values[indices.Length] = grid < 0 ? "" : row[grid]; rows.Add(values);
                    }
                    // last trails the watermark, yet the next sequence is not in the table.
                    if (rows.Count == 0) throw new ApiObservationGapException();
                }
            }
            finally { Monitor.Exit(table.Rows.SyncRoot); }
            ApiSpotObservations response = new ApiSpotObservations();
            foreach (object[] values in rows)
            {
                // last advances for every row consumed, matched or not, so filtered rows are
                // skipped for good.
                last++; ApiSpot spot = Project(values);
                if (spot != null && query.Matches(spot)) { response.Observations.Add(new ApiSpotObservation { Id = epochText + "." + last.ToString(System.Globalization.CultureInfo.InvariantCulture), Spot = spot }); if (response.Observations.Count == query.Limit) break; }
            }
            // Example: last 10, watermark 20, rows 11 to 20 read, Limit 3, matches at 12, 15 and
            // 17; the loop stops at 17, so NextCursor ends in ".17" plus the hash and HasMore is
            // true. With fewer matches than Limit, last ends at 10 plus the rows read.
            response.HasMore = last < current; response.NextCursor = epochText + "." + last.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + windowHash; return response;
        }
        /// <summary>
        /// Id is a fresh GUID in 32-digit form, and Created is the capture time checked against the
        /// 5 and 30 second ages.
        /// </summary>
        sealed class Snapshot { internal string Id = Guid.NewGuid().ToString("N"); internal DateTime Created; internal ApiSpot[] Spots; internal string WindowKey; }
    }
}

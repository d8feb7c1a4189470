/*
 * Counts accepted spots per UTC minute in four categories and turns the last ten completed minutes
 * into per-minute averages. Add writes into a ring of eleven minute slots, and Rates sums them;
 * both work under one lock.
 */
using System.Collections.Concurrent;
using ArcEngine.ArcObjs;
using ArcEngine.ArcServerConfig;
using ArcInterfaces.Ui;

namespace ArcEngine.ArcObjs.Ui {
    /// <summary>
    /// Bounded per-minute DX counters and ten-minute rate conversion.
    /// </summary>
    internal sealed class HealthRateWindow {
        readonly object gate = new object();
        /// <summary>
        /// Eleven slots hold ten completed minutes plus the minute being filled; the slot is the
        /// minute modulo 11, and stamps records which minute a slot holds.
        /// </summary>
        readonly long[] stamps = new long[11];
        readonly long[,] counts = new long[11, 4];

        internal static long Minute(System.DateTime utc) { return utc.Ticks / System.TimeSpan.TicksPerMinute; }
        internal static int Category(bool skimmer, string spotter, string mode) {
            // Category 0 takes spots neither flagged as skimmer nor from a spotter ending "-#";
            // skimmer spots go to 2 for FT4/FT8, 1 for CW/RTTY and 3 otherwise.
            if (!skimmer && !(spotter ?? "").EndsWith("-#", System.StringComparison.Ordinal)) return 0;
            if (string.Equals(mode, "FT4", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "FT8", System.StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(mode, "CW", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "RTTY", System.StringComparison.OrdinalIgnoreCase)) return 1;
            return 3;
        }
        internal void Add(bool skimmer, string spotter, string mode, long minute) {
            lock (gate) {
                int slot = (int)(minute % 11);
                // A slot still holding a minute from eleven or more minutes ago is zeroed before
                // reuse.
                if (stamps[slot] != minute) {
                    stamps[slot] = minute;
                    for (int category = 0; category < 4; category++) counts[slot, category] = 0;
                }
                counts[slot, Category(skimmer, spotter, mode)]++;
            }
        }
        internal double[] Rates(long minute) {
            var result = new double[4];
            lock (gate) {
                // Only the ten most recently completed minutes are counted.
                for (int slot = 0; slot < stamps.Length; slot++) {
                    if (stamps[slot] < minute - 10 || stamps[slot] >= minute) continue;
                    // Dividing by 10 gives a per-minute average even when some minutes had no
                    // spots: 50 spots in the window yield 5.0.
                    for (int category = 0; category < 4; category++)
                        result[category] += counts[slot, category] / 10d;
                }
            }
            return result;
        }
    }
}

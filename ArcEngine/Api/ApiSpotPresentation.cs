/*
 * Derives display values for spots: the band label for a frequency in kHz, and an effective mode
 * chosen from the comment text, the stored mode, the source and the frequency. It also builds a
 * key that groups skimmer spots by callsign, mode and band.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
namespace ArcEngine.Api
{
    internal static class ApiSpotPresentation
    {
        /// <summary>
        /// Bands and Ranges are parallel arrays, where Ranges[i] holds the inclusive kHz edges of
        /// Bands[i]. Band returns "" for a frequency outside every range.
        /// </summary>
        internal static readonly string[] Bands = new string[] { "160", "80", "60", "40", "30", "20", "17", "15", "12", "10", "6", "4", "2", "1.25", "70CM", "33CM", "23CM" };
        private static readonly double[,] Ranges = { { 1800, 2000 }, { 3500, 4000 }, { 5250, 5450 }, { 7000, 7300 }, { 10100, 10150 }, { 14000, 14350 }, { 18068, 18168 }, { 21000, 21450 }, { 24890, 24990 }, { 28000, 29700 }, { 50000, 54000 }, { 70000, 71000 }, { 144000, 148000 }, { 220000, 225000 }, { 420000, 450000 }, { 902000, 928000 }, { 1240000, 1300000 } };
        internal static string Band(double frequency) { for (int index = 0; index < Bands.Length; index++) if (frequency >= Ranges[index, 0] && frequency <= Ranges[index, 1]) return Bands[index]; return ""; }
        internal static string Mode(ApiSpot spot)
        {
            string comment = spot.Comment ?? "";
            HashSet<string> declared = new HashSet<string>(StringComparer.Ordinal);
            // Mode tokens match in any case except AM, which counts only when written in capitals.
            // USB and LSB collapse to SSB, so "USB lsb" still yields one declared mode.
            foreach (Match match in Tokens.Matches(comment)) if (match.Value.ToUpperInvariant() != "AM" || match.Value == "AM") declared.Add(Normalize(match.Value));
            // Exactly one distinct declared mode wins outright. Two or more fall through, and any
            // declared mode also disables the WPM rule below.
            if (declared.Count == 1) foreach (string mode in declared) return mode;
            string reported = Normalize(spot.StoredMode);
            if (spot.Source == "skimmer" && (reported == "FT4" || reported == "FT8")) return reported;
            if (declared.Count == 0 && Wpm.IsMatch(comment)) return "CW";
            if (FoxHound.IsMatch(comment)) return "FT8";
            // A frequency from a listed FT8 dial frequency up to 3 kHz above it counts as FT8; for
            // example, 14075.5 lies in 14074 to 14077.
            foreach (int dial in Ft8DialKhz) if (spot.FrequencyKhz >= dial && spot.FrequencyKhz <= dial + 3) return "FT8";
            if (spot.Source == "skimmer" && reported != "CW" && reported != "RTTY") return "Unknown";
            if (reported.Length > 0) return reported; return "Unknown";
        }
        private static string Normalize(string value) { value = (value ?? "").Trim().ToUpperInvariant(); return value == "USB" || value == "LSB" ? "SSB" : value; }
        internal static string SkimmerKey(ApiSpot spot)
        {
            if (spot.Source != "skimmer" || String.IsNullOrEmpty(spot.Callsign) || (spot.Mode != "CW" && spot.Mode != "RTTY" && spot.Mode != "FT4" && spot.Mode != "FT8")) return null;
            // The key is callsign|mode|band, for example "K1ABC|CW|20". Off-band spots use the
            // round-trip frequency text in place of the band.
            string band = Band(spot.FrequencyKhz); return spot.Callsign.ToUpperInvariant() + "|" + spot.Mode + "|" + (band.Length == 0 ? spot.FrequencyKhz.ToString("R", CultureInfo.InvariantCulture) : band);
        }
        private static readonly Regex Tokens = new Regex(@"\b(?:FT8|FT4|RTTY|CW|SSB|USB|LSB|AM|FM|DIGI|PSK(?:31|63)?|BPSK31|JT(?:4|9|65)|Q65|JS8(?:CALL)?|MSK144|FST4W?|MFSK(?:16|32)?|OLIVIA|SSTV|FREEDV)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        private static readonly Regex Wpm = new Regex(@"\b[0-9]+(?:\.[0-9]+)?\s*WPM\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        private static readonly Regex FoxHound = new Regex(@"\b(?:F\s*/\s*H|FH|FOX(?:\s+AND|\s*&)?[\s/-]+HOUND)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        private static readonly int[] Ft8DialKhz = { 1840, 3573, 5357, 7074, 10136, 14074, 18100, 21074, 24915, 28074, 50313 };
    }
}

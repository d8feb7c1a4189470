/*
 * Turns query-string parameters into a spot filter and applies it to spots. Parse accepts each
 * known key at most once, validates and upper-cases its value, and throws ArgumentException for
 * anything unknown, repeated, too long or out of range. The recent flag unlocks the snapshot,
 * spotters, spotterStates, spotSources and cwSkimValid keys. Matches then requires a spot to pass
 * every filter that was set, while WindowKey renders those filters as a stable string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
namespace ArcEngine.Api
{
    internal sealed class ApiSpotQuery
    {
        /// <summary>
        /// Limit defaults to 100 and Offset to 0. The frequency bounds are in kHz, and either may
        /// be absent.
        /// </summary>
        internal int Limit = 100; internal int Offset; internal double? MinKhz, MaxKhz;
        private DateTime? sinceUtc; private string sinceUtcText;
        /// <summary>
        /// Setting SinceUtc also stores its ApiTime.Utc text, and that text is what Matches and
        /// WindowKey use.
        /// </summary>
        internal DateTime? SinceUtc { get { return sinceUtc; } set { sinceUtc = value; sinceUtcText = value.HasValue ? ApiTime.Utc(value.Value) : null; } }
        internal string Callsign, Source, SnapshotId;
        /// <summary>
        /// A null set means that filter is off. Parse never leaves a set empty, because an empty
        /// value or item throws.
        /// </summary>
        internal HashSet<string> Modes, SpotterContinents, SpotterCountries, ExcludedCountries, EffectiveModes, Bands, SpotterStates, SpotSources, Spotters, CallsignPrefixes;
        internal bool CwSkimValid, DistinctSkimmers;
        internal static ApiSpotQuery Parse(NameValueCollection values, bool recent = false)
        {
            ApiSpotQuery query = new ApiSpotQuery();
            foreach (string raw in values.AllKeys)
            {
                // A key without a name, or one given more than once, is rejected. The spotters
                // value may be up to 512 characters and every other value up to 256.
                string key = raw; if (key == null || values.GetValues(key).Length != 1) throw new ArgumentException(); string value = values[key];
                if (value == null || value.Length > (key == "spotters" ? 512 : 256)) throw new ArgumentException();
                switch (key)
                {
                    // The snapshot id must be exactly 32 lower-case hex digits and is allowed only
                    // when recent is true.
                    case "snapshot": if (!recent || !Regex.IsMatch(value, @"\A[0-9a-f]{32}\z")) throw new ArgumentException(); query.SnapshotId = value; break;
                    case "limit": query.Limit = Integer(value, 1, 200); break;
                    case "offset": query.Offset = Integer(value, 0, 4800); break;
                    case "minKhz": query.MinKhz = Frequency(value); break;
                    case "maxKhz": query.MaxKhz = Frequency(value); break;
                    case "sinceUtc":
                        // Accepts only UTC text ending in Z, with seconds and an optional fraction
                        // of up to seven digits. The styles keep the parsed value in UTC.
                        DateTime parsed; if (!value.EndsWith("Z", StringComparison.Ordinal) || !DateTime.TryParseExact(value, new string[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) throw new ArgumentException(); query.SinceUtc = parsed; break;
                    case "callsign": query.Callsign = Code(value, 32); break;
                    case "callsignPrefixes": query.CallsignPrefixes = Codes(value, 32, 32, true); break;
                    case "source": if (value != "human" && value != "skimmer") throw new ArgumentException(); query.Source = value; break;
                    case "storedModes": query.Modes = Codes(value, 16, 32); break;
                    case "modes":
                        query.EffectiveModes = Codes(value, 16, 32);
                        // Codes has already upper-cased the values. FT stands for FT4 and FT8
                        // together, and OTHER for any mode outside CW, RTTY, SSB, FT4 and FT8, as
                        // applied in Matches.
                        HashSet<string> allowedModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CW", "RTTY", "SSB", "FT", "FT4", "FT8", "OTHER" };
                        foreach (string mode in query.EffectiveModes) if (!allowedModes.Contains(mode)) throw new ArgumentException();
                        break;
                    case "bands":
                        query.Bands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string item in value.Split(','))
                        {
                            // Items are not trimmed, so "20, 40" fails on " 40", while "70cm" is
                            // accepted as "70CM".
                            string band = item.ToUpperInvariant();
                            if (Array.IndexOf(ApiSpotPresentation.Bands, band) < 0) throw new ArgumentException();
                            query.Bands.Add(band);
                        }
                        break;
                    case "distinctSkimmers":
                        if (value != "true" && value != "false") throw new ArgumentException();
                        query.DistinctSkimmers = value == "true"; break;
                    case "spotterContinents":
                        query.SpotterContinents = Codes(value, 2);
                        HashSet<string> allowedContinents = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AF", "AN", "AS", "EU", "NA", "OC", "SA" };
                        foreach (string continent in query.SpotterContinents) if (!allowedContinents.Contains(continent)) throw new ArgumentException();
                        break;
                    case "spotters":
                        if (!recent) throw new ArgumentException(); query.Spotters = Codes(value, 32, 12); break;
                    case "spotterStates":
                        if (!recent) throw new ArgumentException(); query.SpotterStates = Codes(value, 2, 64); break;
                    case "spotSources":
                        if (!recent) throw new ArgumentException(); query.SpotSources = Codes(value, 5, 32);
                        // Code has upper-cased the values, so "human" passes as HUMAN.
                        foreach (string source in query.SpotSources) if (source != "HUMAN" && source != "CW" && source != "FT") throw new ArgumentException();
                        break;
                    case "cwSkimValid":
                        if (!recent || value != "true" && value != "false") throw new ArgumentException(); query.CwSkimValid = value == "true"; break;
                    case "spotterCountries": query.SpotterCountries = Codes(value, 16, 32); break;
                    case "excludeCountries": query.ExcludedCountries = Codes(value, 16, 32); break;
                    default: throw new ArgumentException();
                }
            }
            // Equal bounds are allowed and select a single frequency.
            if ((query.MinKhz.HasValue && query.MaxKhz.HasValue) && (query.MinKhz > query.MaxKhz)) throw new ArgumentException();
            return query;
        }
        private static int Integer(string value, int min, int max)
        {
            // NumberStyles.None admits digits only, so signs, spaces and separators are rejected.
            // Limit ranges from 1 to 200 and offset from 0 to 4800.
            int result; if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) || result < min || result > max) throw new ArgumentException(); return result;
        }
        private static double Frequency(string value)
        {
            // Only digits and a decimal point are allowed, with no sign or exponent. The value
            // must be above 0 and at most 100000000 kHz.
            double result; if (!double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result) || double.IsNaN(result) || double.IsInfinity(result) || result <= 0 || result > 100000000) throw new ArgumentException(); return result;
        }
        private static string Code(string value, int max) { if (value.Length == 0 || value.Length > max || !Regex.IsMatch(value, @"\A[A-Za-z0-9/#-]+\z")) throw new ArgumentException(); return value.ToUpperInvariant(); }
        private static HashSet<string> Codes(string value, int max, int maximumCount = 32, bool trimSpaces = false)
        {
            // Splits on commas and validates each item, so an empty item such as a trailing comma
            // throws. Duplicates collapse regardless of case, and the count limit applies after
            // that. Spaces are trimmed only when asked, which Parse does for callsignPrefixes.
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (string raw in value.Split(',')) result.Add(Code(trimSpaces ? raw.Trim(' ') : raw, max)); if (result.Count > maximumCount) throw new ArgumentException(); return result;
        }
        private static string SetKey(HashSet<string> values) { return values == null ? "" : string.Join(",", values.OrderBy(value => value, StringComparer.Ordinal)); }
        /// <summary>
        /// Sets are sorted ordinally, so the same filters give the same key whatever order their
        /// values came in. Limit, Offset and SnapshotId are left out.
        /// </summary>
        internal string WindowKey() { return string.Join("|", new string[] { Callsign ?? "", Source ?? "", MinKhz.HasValue ? MinKhz.Value.ToString("R", CultureInfo.InvariantCulture) : "", MaxKhz.HasValue ? MaxKhz.Value.ToString("R", CultureInfo.InvariantCulture) : "", sinceUtcText ?? "", SetKey(Modes), SetKey(EffectiveModes), SetKey(Bands), SetKey(SpotterContinents), SetKey(SpotterCountries), SetKey(ExcludedCountries), SetKey(SpotterStates), SetKey(SpotSources), SetKey(Spotters), CwSkimValid.ToString(), DistinctSkimmers.ToString(), SetKey(CallsignPrefixes) }); }
        internal bool CallsignMatches(string callsign)
        {
            // An exact callsign filter and a prefix filter must both pass, and a null spot
            // callsign fails either one.
            if (Callsign != null && !string.Equals(Callsign, callsign, StringComparison.OrdinalIgnoreCase)) return false;
            if (CallsignPrefixes == null) return true; if (callsign == null) return false;
            foreach (string prefix in CallsignPrefixes) if (callsign.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        private bool SourceMatches(ApiSpot spot)
        {
            bool human = spot.Source == "human", skimCw = spot.Mode == "CW" || spot.Mode == "RTTY";
            bool skimDigital = spot.Mode == "FT4" || spot.Mode == "FT8";
            // With SpotSources set, a human spot needs HUMAN, a non-human CW or RTTY spot needs
            // CW, a non-human FT4 or FT8 spot needs FT, and any other non-human spot fails.
            // CwSkimValid also drops non-human CW and RTTY spots whose SkimValid is false.
            if ((SpotSources == null || (human ? SpotSources.Contains("HUMAN") : skimCw ? SpotSources.Contains("CW") : skimDigital && SpotSources.Contains("FT")))
                && (!CwSkimValid || human || !skimCw || spot.SkimValid)) return true;
            return false;
        }
        internal bool Matches(ApiSpot spot)
        {
            if (!SourceMatches(spot)) return false;
            // The time test compares text ordinally, so it orders by time only while spot.TimeUtc
            // has the same format as ApiTime.Utc output. A frequency outside every band gives "",
            // which no Bands set contains. storedModes tests StoredMode and modes tests Mode.
            // ExcludedCountries checks the spot's Country, while SpotterCountries checks the
            // spotter's.
            return (Spotters == null || Spotters.Contains(spot.Spotter)) && (SpotterStates == null || SpotterStates.Contains(spot.SpotterState))
                && (MinKhz == null || spot.FrequencyKhz >= MinKhz.Value) && (MaxKhz == null || spot.FrequencyKhz <= MaxKhz.Value)
                && (sinceUtcText == null || string.CompareOrdinal(spot.TimeUtc, sinceUtcText) >= 0) && CallsignMatches(spot.Callsign)
                && (Source == null || Source == spot.Source) && (Bands == null || Bands.Contains(ApiSpotPresentation.Band(spot.FrequencyKhz)))
                && (EffectiveModes == null || EffectiveModes.Contains(spot.Mode) || EffectiveModes.Contains("FT") && (spot.Mode == "FT4" || spot.Mode == "FT8")
                    || EffectiveModes.Contains("OTHER") && spot.Mode != "CW" && spot.Mode != "RTTY" && spot.Mode != "SSB" && spot.Mode != "FT4" && spot.Mode != "FT8")
                && (Modes == null || Modes.Contains(spot.StoredMode)) && (SpotterContinents == null || SpotterContinents.Contains(spot.SpotterContinent))
                && (SpotterCountries == null || SpotterCountries.Contains(spot.SpotterCountry)) && (ExcludedCountries == null || !ExcludedCountries.Contains(spot.Country));
        }
    }
}

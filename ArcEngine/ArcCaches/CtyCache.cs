/*
 * Loads a country prefix file into two lookup tables and resolves callsigns to CtyInfo records.
 * ReadSnapshot parses the whole file into a separate instance, grouping each header line with its
 * indented alias lines and validating each record before it is indexed. Reload swaps that
 * snapshot's tables in under _locker only when parsing succeeded, then raises Revision. Aliases
 * starting with "=" go to the exact table and others to the prefix table, each optionally carrying
 * zone, continent, coordinate or time overrides that yield an adjusted copy of the country.
 * Lookups try an exact match, then the whole call as a prefix, then ever shorter prefixes, all
 * under the same lock.
 */
namespace ArcEngine.ArcCaches
{
    #region Directives and Namespace

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using log4net;
    using ArcShared;
    using ArcShared.ArcUtils;

    #endregion

    public sealed class CtyCache
    {
        #region Locals

        private static readonly ILog _log = LogManager.GetLogger("CtyCache");
        private static readonly object _locker = new object();
        /// <summary>
        /// Full-callsign entries from aliases written with a leading "="; the first record to claim
        /// a key keeps it.
        /// </summary>
        internal Dictionary<string, CtyInfo> _exact;
        /// <summary>
        /// Keyed by each country's own prefix and by its plain aliases; the first record to claim a
        /// key keeps it.
        /// </summary>
        internal Dictionary<string, CtyInfo> _prefixes;
        /// <summary>
        /// Counts every line read, including blank and # comment lines.
        /// </summary>
        internal int _lineCount;
        internal int _countryCount;
        /// <summary>
        /// Raised by one on each successful Reload and read under _locker, so callers can tell when
        /// the tables were replaced.
        /// </summary>
        private long _revision;

        public long Revision { get { lock (_locker) { return _revision; } } }
        #endregion

        #region Constructors

        public CtyCache()
            : this(true) { }

        /// <summary>
        /// The false path builds empty tables without reading the file; ReadSnapshot uses it so
        /// that parsing does not start another load.
        /// </summary>
        private CtyCache(bool initialize)
        {
            _exact = new Dictionary<string, CtyInfo>();
            _prefixes = new Dictionary<string, CtyInfo>();
            if (initialize) Init();
        }

        #endregion

        #region Cache control

        public void Init()
        {
            Reload();
        }

        public bool Reload()
        {
            // Parsing runs while the lock is held, so lookups wait for the reload instead of
            // running during the swap.
            lock (_locker) {
                try {
                    var snapshot = ReadSnapshot(System.IO.Path.Combine(ServerDataRuntime.SetupDataRoot, "cty_wt_mod.dat"));
                    // Assigned only after ReadSnapshot returned; any parse error jumps to the
                    // catch with the old tables still in place.
                    _exact = snapshot._exact;
                    _prefixes = snapshot._prefixes;
                    _lineCount = snapshot._lineCount;
                    _countryCount = snapshot._countryCount;
                    _revision++;
                    _log.Info("CTY cache " + _countryCount + " countries loaded (" + _lineCount + " lines processed)");
                    return true;
                } catch (Exception error) {
                    _log.Error("CTY reload rejected; previous cache retained: " + error.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Parses the file only to throw on bad content; the result is discarded and no live cache
        /// is touched.
        /// </summary>
        internal static void ValidateFile(string path) { ReadSnapshot(path); }
        /// <summary>
        /// Returns a separate instance parsed from path, outside any Reload, with Revision 0.
        /// </summary>
        public static CtyCache OpenReadOnly(string path) { return ReadSnapshot(path); }
        private static CtyCache ReadSnapshot(string path) {
            var parsed = new CtyCache(false);
            var countryLines = new List<string>();
            using (var reader = new System.IO.StreamReader(path)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    ++parsed._lineCount;
                    // Blank and comment lines are counted but neither start nor end a record.
                    if (string.IsNullOrWhiteSpace(line)
                        || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                    // A line starting with a non-whitespace character begins a new record, so the
                    // lines gathered so far are parsed first as the previous record.
                    if (!char.IsWhiteSpace(line[0]) && countryLines.Count > 0) {
                        parsed.ProcessLines(countryLines);
                        countryLines.Clear();
                    }
                    countryLines.Add(line);
                }
            }
            // The final record has no following header, so it is flushed here.
            if (countryLines.Count > 0) parsed.ProcessLines(countryLines);
            // A file holding no records, or only '*' records, is rejected.
            if (parsed._countryCount == 0 || parsed._prefixes.Count == 0) throw new FormatException("No country records");
            return parsed;
        }
        /// <summary>
        /// Parses an invariant-culture number and throws FormatException unless it is finite and
        /// within minimum to maximum inclusive.
        /// </summary>
        private static double Number(string value, double minimum, double maximum) {
            double result; if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                || double.IsNaN(result) || double.IsInfinity(result) || result < minimum || result > maximum) throw new FormatException("Invalid country numeric field");
            return result; }
        /// <summary>
        /// Zones must be whole numbers from 0 to maximum: "14" gives 14, while "14.5", or "41"
        /// against a maximum of 40, throws.
        /// </summary>
        private static byte Zone(string value, int maximum) { double result = Number(value, 0, maximum); if (result != Math.Truncate(result)) throw new FormatException("Nonintegral zone"); return (byte)result; }
        /// <summary>
        /// Case-sensitive, so only these seven uppercase codes pass.
        /// </summary>
        private static bool Continent(string text) { return new[] { "AF", "AN", "AS", "EU", "NA", "OC", "SA" }.Contains(text); }
        /// <summary>
        /// Splits the header on ':' into nine trimmed fields; the ninth must be empty, so a header
        /// ends with a colon.
        /// </summary>
        private static CtyInfo Header(string line) { var p = line.Split(':').Select(x => x.Trim()).ToArray();
            if (p.Length != 9 || p[8] != "" || p[0] == "" || !Continent(p[3]) || !Regex.IsMatch(p[7], "^\\*?[A-Za-z0-9/]+$")) throw new FormatException("Invalid country header");
            // Longitude and time offset are stored with the sign flipped: a longitude field of 75
            // becomes -75 and a time field of 5 becomes "-5".
            return new CtyInfo { Country = p[0], CqZone = Zone(p[1], 40), ItuZone = Zone(p[2], 90), Continent = p[3],
                Latitude = (float)Number(p[4], -90, 90), Longitude = -(float)Number(p[5], -180, 180),
                TimeOffset = (-Number(p[6], -24, 24)).ToString(CultureInfo.InvariantCulture), Cty = p[7] }; }
        /// <summary>
        /// An alias is an optional "=", then letters, digits or slashes, then any mix of (CQ zone),
        /// [ITU zone], {continent}, &lt;lat/lon&gt; and ~time~ overrides.
        /// </summary>
        private static void ValidateAlias(string alias) { string full = "^=?[A-Za-z0-9/]+(?:\\(\\d+\\)|\\[\\d+\\]|\\{(?:AF|AN|AS|EU|NA|OC|SA)\\}|<[-+]?\\d+(?:\\.\\d+)?/[-+]?\\d+(?:\\.\\d+)?>|~[-+]?\\d+(?:\\.\\d+)?~)*$";
            if (!Regex.IsMatch(alias, full)) throw new FormatException("Invalid country alias");
            // Each override kind may appear only once, so "W1(5)(6)" throws; override bodies are
            // range-checked like header fields.
            var overrides = new HashSet<char>();
            foreach (Match match in Regex.Matches(alias, "\\([^)]*\\)|\\[[^\\]]*\\]|\\{[^}]*\\}|<[^>]*>|~[^~]*~")) { var kind = match.Value[0]; if (!overrides.Add(kind)) throw new FormatException("Duplicate alias override"); var body = match.Value.Substring(1, match.Value.Length - 2);
                if (kind == '(') Zone(body, 40); if (kind == '[') Zone(body, 90); if (kind == '~') Number(body, -24, 24);
                if (kind == '<') { var p = body.Split('/'); Number(p[0], -90, 90); Number(p[1], -180, 180); } } }
        private void ProcessLines(IList<string> lines)
        {
            // Parse the header and alias list as independent records.
            var country = Header(lines[0]);
            // Continuation lines are trimmed, stripped of trailing commas and rejoined with
            // commas: "  K,W," and "  N;" give "K,W,N;".
            var aliases = string.Join(",", lines.Skip(1).Select(x => x.Trim().TrimEnd(',')));
            // Exactly one ';' is allowed and it must come last, so a record without its
            // terminator, or with text after it, throws.
            if (!aliases.EndsWith(";", StringComparison.Ordinal) || aliases.IndexOf(';') != aliases.Length - 1)
                throw new FormatException("Unterminated country record");
            var values = aliases.Substring(0, aliases.Length - 1).Split(',');
            if (values.Length == 0) throw new FormatException("Missing aliases");
            // Every alias is validated before anything from this record is indexed; an empty
            // alias, as from ";" alone, fails the pattern.
            foreach (var value in values) ValidateAlias(value.Trim());
            // Records whose prefix starts with '*' are checked for format but neither counted nor
            // indexed.
            if (country.Cty.StartsWith("*", StringComparison.Ordinal)) return;
            ++_countryCount;
            if (!_prefixes.ContainsKey(country.Cty)) _prefixes.Add(country.Cty, country);
            foreach (var alias in values) ProcessAlias(alias.Trim(), country);
        }

        /// <summary>
        /// Plain aliases share the header's CtyInfo object; only aliases with overrides get an
        /// adjusted copy.
        /// </summary>
        private void ProcessAlias(string alias, CtyInfo country)
        {
            if (HasOverrides(alias))
                country = OverrideInfo(alias, country);

            // Strips override text so only the callsign part becomes the key.
            alias = ScrubAlias(alias);

            try
            {
                if (alias.StartsWith("="))
                {
                    if (alias.Length > 1)
                    {
                        alias = alias.Substring(1);
                        if (!_exact.ContainsKey(alias))
                            _exact.Add(alias, country);
                    }
                }
                else
                {
                    if (!_prefixes.ContainsKey(alias))
                        _prefixes.Add(alias, country);
                }
            }
            catch (Exception error)
            {
                // _lineCount here is the number of lines read so far, which for any record but the
                // last already includes the next record's header line.
                throw new FormatException("Country alias parse failed at line " + _lineCount, error);
            }
        }

        /// <summary>
        /// Keeps the text before the first override opener or ';': "K1ABC(5)[8]" becomes "K1ABC".
        /// </summary>
        private string ScrubAlias(string alias)
        {
            var entries = alias.Split('(', '[', '{', '<', '~', ';');
            if (entries.Length > 1)
                return entries[0];
            return alias;
        }

        /// <summary>
        /// Starts from a new CtyInfo built from the header and applies each override kind in turn;
        /// kinds absent from the alias leave their fields unchanged.
        /// </summary>
        private CtyInfo OverrideInfo(string alias, CtyInfo country)
        {
            var info = new CtyInfo(country);
            info = OverrideCq(alias, info);
            info = OverrideItu(alias, info);
            info = OverrideContinent(alias, info);
            info = OverrideCoordinates(alias, info);
            info = OverrideTime(alias, info);
            return info;
        }

        private CtyInfo OverrideCq(string alias, CtyInfo country)
        {
            // Splitting on both parentheses leaves the text inside the first pair at index 1.
            var entries = alias.Split('(', ')');
            if (entries.Length > 1)
                country.CqZone = CtyInfo.ScrubZone(entries[1]);
            return country;
        }

        private CtyInfo OverrideItu(string alias, CtyInfo country)
        {
            var entries = alias.Split('[', ']');
            if (entries.Length > 1)
                country.ItuZone = CtyInfo.ScrubZone(entries[1]);
            return country;
        }

        private CtyInfo OverrideCoordinates(string alias, CtyInfo country)
        {
            var entries = alias.Split('<', '>');
            if (entries.Length > 1)
            {
                var coordinates = entries[1].Split('/');
                if (coordinates.Length > 1)
                {
                    // Uses the same ranges and longitude sign flip as the header.
                    country.Latitude = (float)Number(coordinates[0], -90, 90);
                    country.Longitude = -(float)Number(coordinates[1], -180, 180);
                }
            }
            return country;
        }

        private CtyInfo OverrideContinent(string alias, CtyInfo country)
        {
            var entries = alias.Split('{', '}');
            if (entries.Length > 1)
                country.Continent = CtyInfo.ScrubInfo(entries[1]);
            return country;
        }

        private CtyInfo OverrideTime(string alias, CtyInfo country)
        {
            // Both separators are '~', so index 1 is the text between the first two tildes.
            var entries = alias.Split('~', '~');
            if (entries.Length > 1)
                country.TimeOffset = CtyInfo.ScrubTimeOffset(entries[1]);
            return country;
        }

        private bool HasOverrides(string alias)
        {
            return alias.Contains("(")
                   || alias.Contains("[")
                   || alias.Contains("{")
                   || alias.Contains("<")
                   || alias.Contains("~");
        }

        /// <summary>
        /// Returns an empty string, not null, when no record matches.
        /// </summary>
        public string CtyFromCall(string callsign)
        {
            var country = CtyInfoFromCall(callsign);
            if (country != null)
                return country.Cty;
            return string.Empty;
        }

        /// <summary>
        /// Resolve a CTY record and its spotter record from one immutable table
        /// snapshot. Requiring two sequential calls can otherwise expose a
        /// replacement table between the two lookups.
        /// </summary>
        internal void ResolvePair(string callsign, string spotter,
            out CtyInfo country, out CtyInfo spotterCountry)
        {
            // Monitor locks are reentrant, so the locks taken again inside CtyInfoFromCall do not
            // block here.
            lock (_locker)
            {
                country = CtyInfoFromCall(callsign);
                spotterCountry = CtyInfoFromCall(spotter);
            }
        }

        public CtyInfo CtyInfoFromCall(string callsign)
        {
            return CtyInfoFromCall(callsign, true);
        }

        public CtyInfo CtyInfoFromCall(string callsign, bool warnIfMissing)
        {
            lock (_locker)
            {
                // Uppercases with the invariant culture before any lookup; a null callsign throws
                // here.
                var testcall = callsign.ToUpperInvariant();
                if (_exact.ContainsKey(testcall))
                {
                    return _exact[testcall];
                }
                if (_prefixes.ContainsKey(testcall))
                {
                    return _prefixes[testcall];
                }
                // Only after both whole-call checks fail is the call normalized and shortened one
                // character at a time; if normalization left "DL1XYZ", the keys tried are DL1XYZ,
                // DL1XY, DL1X, DL1, DL and D until one exists.
                testcall = testcall.CallsignNormalization();
                while (testcall.Length > 0)
                {
                    if (!_prefixes.ContainsKey(testcall))
                        testcall = testcall.Substring(0, testcall.Length - 1);
                    else
                        return _prefixes[testcall];
                }
            }
            // The warning is written outside the lock and skipped for the literal "#CQDX" or when
            // warnIfMissing is false.
            if (warnIfMissing && callsign != "#CQDX")
                _log.Warn("Cannot resolve CTY: " + callsign);
            return null;
        }

        /// <summary>
        /// Exact key lookup only, with no uppercasing or shortening; an unknown prefix gives an
        /// empty string.
        /// </summary>
        internal string GetCtyTimeOffset(string prefix)
        {
            lock (_locker)
            {
                if (_prefixes.ContainsKey(prefix))
                {
                    return _prefixes[prefix].TimeOffset;
                }
            }
            return string.Empty;
        }
        #endregion
    }
}

/*
 * Keeps recent DX spots in an in-memory table, rejects duplicate spots, and checks user filter
 * expressions against single spots. AddSpot runs the duplicate checks and builds the row under the
 * main table's row lock, then hands the row to HistoryWriteRuntime. It then copies the row's
 * values into a separate fast-filter table and a per-spot snapshot keyed by Id, which
 * IsSpotFilterOk uses to answer filters through cached results, compiled plans or
 * DataTable.Select. GetDataTable answers history queries from memory when enough rows match, and
 * otherwise flushes to SQLite and reads from there. Maintenance flushes, purges old rows and trims
 * the static duplicate caches, which each constructor call replaces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ArcEngine.ArcCmds.Dx;
using ArcEngine.ArcCmds;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcObjs.Ui;
using ArcEngine.ArcServerConfig;
using ArcInterfaces.Spots;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches
{
    public sealed class DxCache
    {
        #region Props
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Keys are a spot's DupeKey followed by its Dts as HHmm, and values are the DtsRx of the
        /// first spot seen for that key. The field is static, so every instance shares it and each
        /// constructor call replaces it.
        /// </summary>
        public static ConcurrentDictionary<string, DateTime> _dupeCache { get; set; }
        /// <summary>
        /// Keys are Call plus Band, with ":FT4" or ":FT8" added for those modes. Each value holds
        /// the receive time and frequency of the last skimmer spot on that key that was not a
        /// duplicate.
        /// </summary>
        public static ConcurrentDictionary<string, SkimDupeDat> _skimDupeCache { get; set; }
        /// <summary>
        /// Together with the byte limit below, this caps the shared cache of aggregate-detection
        /// results; whichever limit is reached first triggers eviction.
        /// </summary>
        internal const int AggregateFilterCacheEntryLimit = 4096;
        internal const int AggregateFilterCacheByteLimit = 16 * 1024 * 1024;
        /// <summary>
        /// Finds aggregate calls such as "SUM(" or "count (" as whole words. The 100 ms timeout
        /// bounds the time spent matching very long filter text.
        /// </summary>
        private static readonly Regex AggregateFilter = new Regex(@"\b(SUM|COUNT|MIN|MAX|AVG|STDEV|VAR)\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        /// <summary>
        /// The dictionary gives lock-free reads. The queue records insertion order for oldest-first
        /// eviction. Both are changed only while holding AggregateFilterCacheLock, so they stay in
        /// step.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> AggregateFilterResults = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        private static readonly Queue<string> AggregateFilterOrder = new Queue<string>();
        private static readonly object AggregateFilterCacheLock = new object();
        private static int _aggregateFilterCacheBytes;
        /// <summary>
        /// The failure count is changed only with Interlocked. _filterFailureLog holds the
        /// Stopwatch timestamp of the last warning that was written.
        /// </summary>
        private static long _filterFailures;
        private static long _filterFailureLog;
        /// <summary>
        /// Uses double-checked lookup: a lock-free hit returns at once, and a miss takes the lock
        /// and checks again so two threads can't both insert the same filter. The regex result is
        /// returned even when it is not cached.
        /// </summary>
        private static bool HasAggregateFilter(string filter)
        {
            bool result;
            if (AggregateFilterResults.TryGetValue(filter, out result)) return result;
            lock (AggregateFilterCacheLock)
            {
                if (AggregateFilterResults.TryGetValue(filter, out result)) return result;
                result = AggregateFilter.IsMatch(filter);
                int bytes = FilterCacheBudget.EstimateEntryBytes(filter);
                // A filter whose estimate is larger than the whole budget is answered but never
                // stored, so the eviction loop can't empty the queue trying to make room.
                if (bytes > AggregateFilterCacheByteLimit) return result;
                // Evicts oldest entries until there is room for both the entry count and the byte
                // budget. For example, with 4096 entries cached, one entry is dequeued before the
                // new one goes in. Bytes are subtracted only when a removal actually happens.
                while (AggregateFilterResults.Count >= AggregateFilterCacheEntryLimit || _aggregateFilterCacheBytes + bytes > AggregateFilterCacheByteLimit)
                {
                    string evicted = AggregateFilterOrder.Dequeue();
                    bool removed;
                    if (AggregateFilterResults.TryRemove(evicted, out removed)) _aggregateFilterCacheBytes -= FilterCacheBudget.EstimateEntryBytes(evicted);
                }
                // This TryAdd always succeeds, because the second lookup under the same lock found
                // no entry and only this method adds entries.
                AggregateFilterResults.TryAdd(filter, result);
                AggregateFilterOrder.Enqueue(filter);
                _aggregateFilterCacheBytes += bytes;
                return result;
            }
        }
        /// <summary>
        /// Counts evaluation failures since start-up, read atomically so 64-bit reads are not torn.
        /// </summary>
        public static long FilterEvaluationFailures => Interlocked.Read(ref _filterFailures);
        private static void RecordFilterFailure()
        {
            long failures = Interlocked.Increment(ref _filterFailures);
            long now = Stopwatch.GetTimestamp();
            long lastLog = Interlocked.Read(ref _filterFailureLog);
            //Log at most once every two seconds
            if (now - lastLog >= Stopwatch.Frequency * 2 && Interlocked.CompareExchange(ref _filterFailureLog, now, lastLog) == lastLog)
            {
                // The message leaves out the filter text and spot values and reports only the
                // running total.
                _log.Warn("DX filter evaluation failed; this spot is suppressed for that filter. Payload omitted; aggregate failures=" + failures);
            }
        }
        /// <summary>
        /// Only these exception types count as filter failures inside SpotFilterSnapshot.Matches.
        /// Any other exception escapes to IsSpotFilterOk, which logs it as an error and returns
        /// false.
        /// </summary>
        private static bool IsFilterFailure(Exception ex)
        {
            return ex is DataException || ex is FormatException || ex is InvalidCastException ||
                ex is ArgumentException || ex is ArithmeticException;
        }
        /// <summary>
        /// Copies values by position, so the array must follow the column order of a table built by
        /// BuildDataSet, such as a row's ItemArray. Read-only columns are skipped because assigning
        /// to them throws; expression columns such as Snr and FtSkimmer are read-only and compute
        /// their own values.
        /// </summary>
        private static void AddValues(DataTable table, object[] values)
        {
            var row = table.NewRow();
            for (int i = 0; i < values.Length; i++)
            {
                if (!table.Columns[i].ReadOnly)
                {
                    row[i] = values[i];
                }
            }
            table.Rows.Add(row);
        }
        /// <summary>
        /// The main spot cache. Its Rows.SyncRoot is the lock that adders, readers, history writes
        /// and purges all use for this table's rows.
        /// </summary>
        public DataSet DataSet { get; private set; }
        internal SpotRate SpotRate { get; set; }
        /// <summary>
        /// Names the columns that go to the history store and are read back from it. Beacon,
        /// ObservationSequence and the computed Snr and FtSkimmer columns are not listed, so they
        /// exist only in memory.
        /// </summary>
        private static readonly string[] StoredColumns =
        {
            "Call", "Freq", "Mode", "Cty", "Grid", "State", "Comment", "Cont", 
            "CqZone", "ItuZone", "Band", "Spotter", "SpotterNode", "SpotterCty", "SpotterState", 
            "SpotterCont", "Bob", "Lotw", "Route", "Dts", "County", "ArrlSec", "ArrlSection", 
            "Foc", "Cq", "DtsRx", "SpotterCqZone", "SpotterItuZone", "Master", "Unique", 
            "Top100", "Name", "InCb", "Skimmer", "SkimCq", "SkimDb", "TXOffset", "SkimWpm", 
            "SkimDupe", "SkimUnknown", "SkimValid", "SkimQsy", "SkimBusted", "SkimFreqQsy", 
            "SkimCtyCnt", "DupeKey", "Atno", "BndMode", "Buddy", "Id"
        };
        /// <summary>
        /// Holds one snapshot per spot Id. AddSpot creates or replaces it, and CleanTempCache and
        /// FastFilterMaint remove it together with the matching fast-filter row.
        /// </summary>
        private readonly ConcurrentDictionary<int, SpotFilterSnapshot> _spotFilters = new ConcurrentDictionary<int, SpotFilterSnapshot>();
        private readonly CompiledSpotFilterPlanCache _compiledSpotFilters;
        /// <summary>
        /// A second copy of the schema that holds only spots received within about the last minute,
        /// because FastFilterMaint drops older rows. Whole-table filter Selects therefore scan few
        /// rows.
        /// </summary>
        private readonly DataSet _dsFastFilter;
        /// <summary>
        /// An empty table with the full schema, used to validate filters, to build compiled plans
        /// and as the template for one-row snapshot tables. No rows are added to it here.
        /// </summary>
        private readonly DataTable _filterValidationSchema;
        private readonly ArcServerCfg _arcServerCfg;
        internal readonly HealthRateWindow HealthRates = new HealthRateWindow();
        /// <summary>
        /// Generated once per instance, so observations from different cache instances can be told
        /// apart.
        /// </summary>
        internal readonly Guid ObservationEpoch = Guid.NewGuid();
        /// <summary>
        /// Serializes purge runs. It is separate from the row lock so a purge can release the row
        /// lock between batches without a second purge starting at the same time.
        /// </summary>
        private readonly object purgeGate = new object();
        #endregion
        #region "Constructors"
        /// <summary>
        /// BuildDataSet is called three times so the main cache, the fast-filter table and the
        /// validation schema share no rows or locks. If construction throws, the error is only
        /// logged and later fields stay null.
        /// </summary>
        public DxCache(ArcServerCfg arcServerCfg)
        {
            try
            {
                //Setup the spot rate class
                SpotRate = new SpotRate();
                //Setup the duplicate spot detector
                _dupeCache = new ConcurrentDictionary<string, DateTime>();
                //Setup the skimmer duplicate spot detector
                _skimDupeCache = new ConcurrentDictionary<string, SkimDupeDat>();

                _arcServerCfg = arcServerCfg;
                //Build the in memory fast filter dataset
                _dsFastFilter = BuildDataSet();
                //Build the dataset and add the Test function
                DataSet = BuildDataSet();
                _filterValidationSchema = BuildDataSet().Tables[0];
                _compiledSpotFilters = new CompiledSpotFilterPlanCache(_filterValidationSchema);
                _log.Info("DX Cache Loaded");
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        #endregion
        #region "Cache Processes"
        public void Init()
        {
        }
        /// <summary>
        /// When SplitFirstValid yields a first valid part, only that part is prepared. The method
        /// returns false when the compiled-plan cache was never created.
        /// </summary>
        internal bool PrepareSpotFilterPlan(string filter)
        {
            if (FilterPreparation.SplitFirstValid(filter, out string first)) filter = first;
            return _compiledSpotFilters != null && _compiledSpotFilters.Prepare(filter);
        }
        /// <summary>
        /// The order in which columns are added fixes the ItemArray positions that AddValues and
        /// SpotFilterSnapshot depend on. Adding, removing or reordering a column changes every
        /// stored value array.
        /// </summary>
        DataSet BuildDataSet()
        {
            var dsCache = new DataSet { Tables = { new DataTable("Dx") } };

            dsCache.Tables[0].Columns.Add(new DataColumn("Call", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Spotter", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SpotterNode", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Cty", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Grid", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SpotterCty", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("State", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SpotterState", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Cont", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SpotterCont", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Name", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Comment", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("County", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("ArrlSec", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("ArrlSection", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Foc", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Mode", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Route", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("DupeKey", typeof(string)));
            dsCache.Tables[0].Columns.Add(new DataColumn("CqZone", typeof(byte)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SpotterCqZone", typeof(byte)));
            dsCache.Tables[0].Columns.Add(new DataColumn("ItuZone", typeof(byte)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SpotterItuZone", typeof(byte)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimWpm", typeof(byte)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimDb", typeof(short)));
            dsCache.Tables[0].Columns.Add(new DataColumn("TXOffset", typeof(int)));
            // An expression column, so filters can say Snr while the stored value stays in SkimDb.
            // It is read-only and holds null whenever SkimDb is null.
            dsCache.Tables[0].Columns.Add("Snr", typeof(short), "SkimDb"); // Alias for SkimDb for filter compatibility
            dsCache.Tables[0].Columns.Add(new DataColumn("Unique", typeof(int)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Id", typeof(int)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Band", typeof(double)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Freq", typeof(double)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Lotw", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Bob", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Cq", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Master", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("InCb", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Top100", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Skimmer", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Beacon", typeof(bool)));
            // True only for skimmer spots whose mode is exactly FT4 or FT8. ISNULL turns missing
            // Skimmer or Mode values into False or an empty string, so nulls yield False instead
            // of null.
            dsCache.Tables[0].Columns.Add("FtSkimmer", typeof(bool), "(ISNULL(Skimmer,False) AND (ISNULL(Mode,'')='FT4' OR ISNULL(Mode,'')='FT8'))");
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimCq", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimDupe", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimUnknown", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimValid", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimQsy", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimBusted", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimFreqQsy", typeof(double)));
            dsCache.Tables[0].Columns.Add(new DataColumn("SkimCtyCnt", typeof(int)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Atno", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("BndMode", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Buddy", typeof(bool)));
            dsCache.Tables[0].Columns.Add(new DataColumn("Dts", typeof(DateTime)));
            dsCache.Tables[0].Columns.Add(new DataColumn("DtsRx", typeof(DateTime)));
            dsCache.Tables[0].Columns.Add(new DataColumn("ObservationSequence", typeof(long)));
            return dsCache;
        }

        /// <summary>
        /// Invokes the add spot method
        /// </summary>
        /// <param name="dx"></param>
        /// <returns>A value indicating whether the operation was successful</returns>
        public bool AddSpot(DxSpot dx) { return AddSpot(dx, dx != null && BeaconSpotPolicy.IsBeacon(dx.Call, dx.Comment)); }

        /// <summary>
        /// Returns true for a duplicate spot. Because isDupe starts as true, a failure before or
        /// inside the duplicate check also reports true. A failure after a successful check reports
        /// false and is logged.
        /// </summary>
        internal bool AddSpot(DxSpot dx, bool beacon)
        {
            bool isDupe = true;
            object[] fastFilterValues = null;

            try
            {
                //Non skimmer spots are only plain duplicates
                //Skimmer spots can also be duplicates of recent non skimmer spots
                lock (DataSet.Tables[0].Rows.SyncRoot)
                {
                    // The duplicate check and the row build run under the same lock, so two
                    // identical spots arriving together cannot both pass.
                    isDupe = IsDupe(dx);

                    //Add it to the cache if it is not a duplicate
                    if (!isDupe)
                    {
                        //Update the cache rates
                        SpotRate.SpotCnts[10]++;

                        // The skimmer duplicate check runs only for spots that passed the plain
                        // check. Its result is stored on the spot and in the row.
                        if (dx.Skimmer)
                        {
                            dx.SkimDupe = GetSkimDupe(dx);
                        }

                        //Add the row to the cache
                        var row = DataSet.Tables[0].NewRow();
                        row["Call"] = dx.Call;
                        row["Freq"] = dx.Freq;
                        row["Mode"] = dx.Mode;
                        row["Lotw"] = dx.Lotw;
                        row["Cty"] = dx.Cty;
                        row["State"] = dx.State;
                        row["County"] = dx.County;
                        row["ArrlSec"] = dx.ArrlSec;
                        row["ArrlSection"] = dx.ArrlSection;
                        row["Foc"] = dx.Foc;
                        row["Name"] = dx.Name;
                        row["Grid"] = dx.Grid;
                        row["Comment"] = dx.Comment;
                        row["Cont"] = dx.Cont;
                        row["CqZone"] = dx.CqZone;
                        row["ItuZone"] = dx.ItuZone;
                        row["Band"] = dx.Band;
                        row["Skimmer"] = dx.Skimmer;
                        row["Beacon"] = beacon;
                        row["SkimDupe"] = dx.SkimDupe;
                        // SkimDb and TXOffset may be null. Casting to object first lets the
                        // null-coalescing operator substitute DBNull, which the DataRow needs.
                        row["SkimDb"] = (object)dx.SkimDb ?? DBNull.Value;
                        row["TXOffset"] = (object)dx.TXOffset ?? DBNull.Value;
                        row["SkimWpm"] = dx.SkimWpm;
                        row["SkimCq"] = dx.SkimCq;
                        row["SkimUnknown"] = dx.IsSkimUnknown;
                        row["SkimValid"] = dx.IsSkimValid;
                        row["SkimQsy"] = dx.IsSkimQsy;
                        row["SkimBusted"] = dx.IsSkimBusted;
                        row["SkimFreqQsy"] = dx.SkimFreqQsyPercent;
                        row["SkimCtyCnt"] = dx.SkimCtyCnt;
                        row["Unique"] = dx.Unique;
                        row["Master"] = dx.Master;
                        row["InCb"] = dx.InCb;
                        row["Top100"] = dx.Top100;
                        row["Spotter"] = dx.Spotter;
                        row["SpotterNode"] = dx.SpotterNode;
                        row["SpotterCty"] = dx.SpotterCty;
                        row["SpotterState"] = dx.SpotterState;
                        row["SpotterCont"] = dx.SpotterCont;
                        row["SpotterCqZone"] = dx.SpotterCqZone;
                        row["SpotterItuZone"] = dx.SpotterItuZone;
                        row["Bob"] = dx.Bob;
                        row["Cq"] = dx.Cq;
                        row["Dts"] = dx.Dts;
                        row["Route"] = dx.Route;
                        row["Id"] = dx.Id;
                        row["DupeKey"] = dx.DupeKey;
                        row["DtsRx"] = dx.DtsRx;
                        // Receives the row and the lock object it is guarded by. The final
                        // argument is false only for skimmer spots marked as skimmer duplicates.
                        HistoryWriteRuntime.AdmitDx(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0],
                            StoredColumns, DataSet.Tables[0].Rows.SyncRoot, row, !dx.Skimmer || !dx.SkimDupe);

                        // Incremented under the row lock, so numbers rise in admission order and
                        // the first admitted spot gets 1.
                        row["ObservationSequence"] = ++ObservationSequence;
                        HealthRates.Add(dx.Skimmer, dx.Spotter, dx.Mode,
                            HealthRateWindow.Minute(DateTime.UtcNow));

                        if (dx.Skimmer && dx.SkimDupe)
                        {
                            // Moves the row to the Unchanged state, which is the only state
                            // PurgeOldSpots removes.
                            row.AcceptChanges();
                        }

                        // ItemArray is copied inside the main lock. The fast-filter update below
                        // runs after that lock is released, so this method never holds both locks
                        // at once.
                        fastFilterValues = row.ItemArray;
                    }
                }

                if (fastFilterValues != null)
                {
                    lock (_dsFastFilter.Tables[0].Rows.SyncRoot)
                    {
                        AddValues(_dsFastFilter.Tables[0], fastFilterValues);
                        // A repeated Id replaces the earlier snapshot, which drops that snapshot's
                        // cached filter results.
                        _spotFilters[dx.Id] = new SpotFilterSnapshot(fastFilterValues);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("DX add failed for spotter " + (dx?.Spotter ?? "(unknown)") +
                    ", DX " + (dx?.Call ?? "(unknown)"), ex);
            }

            return isDupe;
        }
        internal long ObservationSequence { get; private set; }
        /// <summary>
        /// Returns true when a skimmer already reported this call on the same band, and mode for
        /// FT4 or FT8, within ten minutes and within DupeFrequencyRange of the last non-duplicate
        /// frequency. For example, with a range of 0.5, a spot first seen at 12:00 on 14025.0 makes
        /// a 12:04 spot on 14025.3 a duplicate. A 12:10 spot is not a duplicate and becomes the new
        /// reference. Both frequency bounds are exclusive.
        /// </summary>
        internal bool GetSkimDupe(DxSpot dx)
        {
            bool isDupe = false;
            string key = dx.Call + dx.Band;

            //Check if the skimmer spot is for ft4 or ft8
            if ((dx.Mode == "FT4") || (dx.Mode == "FT8"))
            {
                key = key + ":" + dx.Mode;
            }

            Debug.Assert(dx.DtsRx.Kind == DateTimeKind.Utc);
            var skimDupeDat = new SkimDupeDat(dx.DtsRx, dx.Freq);
            // The first spot on a key is stored and is never a duplicate.
            if (!_skimDupeCache.TryAdd(key, skimDupeDat))
            {
                // The lookup can miss if SkimerDupeMaint removed the entry after TryAdd failed.
                // The spot then counts as a non-duplicate and nothing is stored for it.
                if (_skimDupeCache.TryGetValue(key, out skimDupeDat))
                {
                    //If the cached spot is less then ten minutes old
                    //and this spot is within the range for the cached spot
                    //then this is a duplicate
                    var lastNonDupeDts = skimDupeDat.LastNonDupeDts;
                    Debug.Assert(lastNonDupeDts.Kind == DateTimeKind.Utc);
                    // A spot received earlier than the cached one gives a negative span. It is not
                    // a duplicate, and it replaces the cached entry.
                    TimeSpan ts = dx.DtsRx - lastNonDupeDts;
                    double sFreq = skimDupeDat.Freq + _arcServerCfg.Caches.Dx.DupeFrequencyRange;
                    double eFreq = skimDupeDat.Freq - _arcServerCfg.Caches.Dx.DupeFrequencyRange;
                    if ((ts.TotalMinutes >= 0) && (ts.TotalMinutes < 10) && 
                        (dx.Freq > eFreq) && (dx.Freq < sFreq))
                    {
                        isDupe = true; 
                    }

                    //Replace the cached spot if it is not a duplicate
                    if (isDupe == false)
                    {
                        //Add the spot to the Skimmer dupe cache in a thread safe fashion
                        var skimDupeDat2 = new SkimDupeDat(dx.DtsRx, dx.Freq);
                        // Replaces the entry only if it is still the instance read above. If
                        // another thread changed it in between, this update is dropped.
                        _skimDupeCache.TryUpdate(key, skimDupeDat2, skimDupeDat);
                    }
                }
            }

            return isDupe;
        }
        /// <summary>
        /// Checks the spot's minute and the minutes on either side, then claims its own minute key.
        /// For example, DupeKey "X" with Dts 12:34 checks X1233, X1234 and X1235 and stores X1234.
        /// TryAdd also reports true if the key was claimed after the checks.
        /// </summary>
        bool IsDupe(DxSpot dx)
        {
            if (IsDupe(dx.DupeKey, dx.Dts))
            {
                return true;
            }

            return !_dupeCache.TryAdd(dx.DupeKey + dx.Dts.ToString("HHmm"), dx.DtsRx);
        }
        /// <summary>
        /// Keys carry only hour and minute, so 23:59 and 00:00 count as neighbours, and an entry
        /// matches the same minute on any day until DupeCacheMaint removes it.
        /// </summary>
        internal bool IsDupe(string dupeKey, DateTime dts)
        {
            bool isDupe = false;
            if (_dupeCache.ContainsKey(dupeKey + dts.ToString("HHmm")))
            {
                return true;
            }

            if (_dupeCache.ContainsKey(dupeKey + dts.AddMinutes(1).ToString("HHmm")))
            {
                return true;
            }

            if (_dupeCache.ContainsKey(dupeKey + dts.AddMinutes(-1).ToString("HHmm")))
            {
                return true;
            }

            return isDupe;
        }

        /// <summary>
        /// Wraps the whole expression in IIF so a null result counts as false instead of failing.
        /// The expression runs against every row in the fast-filter table.
        /// </summary>
        internal bool IsFilterOk(string sql) => EvaluateFilter(sql, true);

        /// <summary>
        /// Results are cached per spot under the prepared filter text, with a null filter keyed as
        /// an empty string. When no snapshot exists, or the filter uses an aggregate, the
        /// expression runs against the shared fast-filter table so aggregates see every recent spot
        /// and not just one row. Otherwise the spot's snapshot answers.
        /// </summary>
        internal bool IsSpotFilterOk(int id, string filter)
        {
            filter = FilterPreparation.FirstValidHistoryPredicate(filter);
            string key = filter ?? string.Empty;
            bool found = _spotFilters.TryGetValue(id, out var snapshot);
            if (found && snapshot.TryGetResult(key, out var cached)) return cached;
            filter = FtFilterPolicy.Apply(filter);
            // For id 42 and a filter F this builds "(Id = 42) AND IIF(F, True, False)". Invariant
            // formatting keeps the number free of separators. IIF makes a null result from F count
            // as no match.
            string sql = "(Id = " + id.ToString(CultureInfo.InvariantCulture) + ") AND IIF(" + filter + ", True, False)";
            if (!found)
                return EvaluateFilter(sql, false);
            if (HasAggregateFilter(filter))
                return EvaluateFilter(sql, false);

            try { return snapshot.Matches(this, key, sql); }
            catch (Exception ex) { _log.Error(ex.Message); return false; }
        }

        /// <summary>
        /// Runs under the fast-filter row lock. Any exception is counted as a filter failure and
        /// gives false.
        /// </summary>
        bool EvaluateFilter(string sql, bool guardWholeExpression)
        {
            try
            {
                lock (_dsFastFilter.Tables[0].Rows.SyncRoot)
                {
                    string expr = guardWholeExpression ? "IIF(" + sql + ", True, False)" : sql;
                    return _dsFastFilter.Tables[0].Select(expr).Length != 0;
                }
            }
            catch (Exception) { RecordFilterFailure(); return false; }
        }

        /// <summary>
        /// Holds one spot's values and answers filters for it in three steps: a cached result, then
        /// a compiled plan, then Select on a lazily built one-row table. The instance itself is the
        /// lock for all of its state.
        /// </summary>
        private sealed class SpotFilterSnapshot
        {
            internal const int ResultCacheEntryLimit = 2048;
            internal const int ResultCacheByteLimit = 4 * 1024 * 1024;
            private readonly object[] values;
            private readonly Dictionary<string, bool> results = new Dictionary<string, bool>(StringComparer.Ordinal);
            private Queue<string> resultOrder;
            private int resultCacheBytes;
            private DataTable table;
            internal SpotFilterSnapshot(object[] values) { this.values = values; }
            internal bool TryGetResult(string filter, out bool result) { lock (this) return results.TryGetValue(filter, out result); }
            internal bool Matches(DxCache owner, string filter, string sql)
            {
                lock (this)
                {
                    if (results.TryGetValue(filter, out var cached)) return cached;
                    if (owner._compiledSpotFilters != null && owner._compiledSpotFilters.TryMatch(filter, values, out cached))
                    {
                        CacheResult(filter, cached);
                        return cached;
                    }
                    if (table == null)
                    {
                        // Clone copies only the schema. The one-row table is built once per
                        // snapshot and reused for later filters.
                        table = owner._filterValidationSchema.Clone();
                        AddValues(table, values);
                    }
                    // The sql still includes the Id clause. It matches here because the single row
                    // is this spot's own values.
                    try { cached = table.Select(sql).Length != 0; }
                    catch (Exception ex) when (IsFilterFailure(ex)) { RecordFilterFailure(); cached = false; }
                    CacheResult(filter, cached);
                    return cached;
                }
            }
            /// <summary>
            /// Uses the same oldest-first scheme as the shared aggregate cache, limited per spot to
            /// 2048 entries or 4 MiB of estimated size. It is called only under the snapshot lock
            /// after a lookup miss, so Add never meets an existing key.
            /// </summary>
            private void CacheResult(string filter, bool result)
            {
                int bytes = FilterCacheBudget.EstimateEntryBytes(filter);
                if (bytes > ResultCacheByteLimit) return;
                if (resultOrder == null) resultOrder = new Queue<string>();
                while (results.Count >= ResultCacheEntryLimit || resultCacheBytes + bytes > ResultCacheByteLimit)
                {
                    string evicted = resultOrder.Dequeue();
                    if (results.Remove(evicted)) resultCacheBytes -= FilterCacheBudget.EstimateEntryBytes(evicted);
                }
                results.Add(filter, result);
                resultOrder.Enqueue(filter);
                resultCacheBytes += bytes;
            }
        }
        /// <summary>
        /// Drops the spot's snapshot and its first fast-filter row with that Id. The loop breaks
        /// right after the removal because changing the collection invalidates the foreach
        /// enumerator. A null Id throws on the cast, and that error is logged, ending the scan.
        /// </summary>
        public void CleanTempCache(int id)
        {
            try
            {
                //Quickly clean the temp dataset where needed
                lock (_dsFastFilter.Tables[0].Rows.SyncRoot)
                {
                    _spotFilters.TryRemove(id, out _);
                    foreach (DataRow dr in _dsFastFilter.Tables[0].Rows)
                    {
                        if (id == (int)dr["Id"])
                        {
                            _dsFastFilter.Tables[0].Rows.Remove(dr);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(id + " - " + ex.Message);
            }
        }
        /// <summary>
        /// A flush of zero rows still marks the operation as succeeded but skips the save count and
        /// the debug log. On an exception the error is logged and no result is set.
        /// </summary>
        public void SaveToDb()
        {
            using (var operation = HealthEvents.Begin("DX history save"))
            try
            {
                PrecisionTimer upd = new PrecisionTimer();
                upd.Start();

                int nmbr = HistoryWriteRuntime.FlushDx(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0],
                    StoredColumns, DataSet.Tables[0].Rows.SyncRoot);
                if (nmbr == 0) { operation.Result = "Succeeded"; return; }

                HealthEvents.Saved(nmbr);
                operation.Result = "Succeeded";
                upd.Stop();
                _log.Debug(upd + "Dx cache: " + nmbr + " rows saved to Db; SQLite resources closed.");
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        /// <summary>
        /// Returns every match without trimming and without applying FtFilterPolicy. The Recent
        /// variants apply the policy and keep only the newest requested rows.
        /// </summary>
        public DataTable GetDataTable(string sql, int nmbrDesired) => GetDataTable(sql, nmbrDesired, false);
        public DataTable GetRecentDataTable(string sql, int nmbrDesired) =>
            GetDataTable(FtFilterPolicy.Apply(sql), nmbrDesired, true);
        internal DataTable GetRecentDataTable(string sql, int nmbrDesired, HistoryQueryTrace trace)
        {
            trace.Queried = true;
            trace.Data.Requested = nmbrDesired;
            return GetDataTable(FtFilterPolicy.Apply(sql), nmbrDesired, true, trace);
        }
        /// <summary>
        /// Matches are selected in ascending Dts order. When memory has at least nmbrDesired
        /// matches, they are returned from memory; otherwise the cache is flushed and SQLite is
        /// queried. For example, asking for 50 with 60 matches returns the newest 50 when limiting,
        /// or all 60 when not. With 20 matches it goes to the database. A request of 0 always takes
        /// the memory path.
        /// </summary>
        DataTable GetDataTable(string sql, int nmbrDesired, bool limitToRequested, HistoryQueryTrace trace = null)
        {
            DataRow[] drcs;
            DataTable ftSkimmers = null;

            var cacheWait = HistoryQueryTrace.Measure(trace, HistoryPhase.CacheWait);
            lock (DataSet.Tables[0].Rows.SyncRoot)
            {
                // Ends the lock-wait measurement as soon as the lock is acquired, so the time
                // spent selecting is not counted as waiting.
                cacheWait?.Dispose();
                using (HistoryQueryTrace.Measure(trace, HistoryPhase.Select))
                {
                    drcs = DataSet.Tables[0].Select(sql, "DTS");
                    if (trace != null)
                    {
                        trace.Data.CachedRows = DataSet.Tables[0].Rows.Count;
                        trace.Data.Matches = drcs.Length;
                    }

                    Debug.Assert(DataSet.Tables[0].Columns.Contains("SkimDupe"));
                    Debug.Assert(DataSet.Tables[0].Columns.Contains("Skimmer"));
                    // Skimmer-duplicate rows that match are copied aside only when the database
                    // path will follow, so they can be merged into its result.
                    if (limitToRequested && drcs.Length < nmbrDesired)
                    {
                        foreach (DataRow dr in drcs)
                        {
                            Debug.Assert((dr["Skimmer"] is DBNull) || ((bool)dr["Skimmer"] == true) || ((bool)dr["Skimmer"] == false));
                            Debug.Assert((dr["SkimDupe"] is DBNull) || ((bool)dr["SkimDupe"] == true) || ((bool)dr["SkimDupe"] == false));
                            if ((dr["Skimmer"] is bool) && (bool)dr["Skimmer"] && (dr["SkimDupe"] is bool) && (bool)dr["SkimDupe"])
                            {
                                if (ftSkimmers == null)
                                {
                                    ftSkimmers = DataSet.Tables[0].Clone();
                                }

                                ftSkimmers.ImportRow(dr);
                            }
                        }
                    }
                }
            }

            //Return the memory matches
            if (drcs.Length >= nmbrDesired)
            {
                if (trace != null) trace.Data.Path = "Cache";
                using (HistoryQueryTrace.Measure(trace, HistoryPhase.Copy))
                {
                    var t = DataSet.Tables[0].Clone();
                    // With 60 matches and 50 wanted, start is 10, so the 50 newest matches are
                    // copied in ascending order.
                    int start = limitToRequested && nmbrDesired > 0 ? Math.Max(0, drcs.Length - nmbrDesired) : 0;
                    // The lock is taken again because rows may have been purged after it was
                    // released. Rows that became Detached are skipped instead of imported.
                    lock (DataSet.Tables[0].Rows.SyncRoot)
                    {
                        for (int i = start; i < drcs.Length; i++)
                        {
                            if (drcs[i].RowState != DataRowState.Detached) t.ImportRow(drcs[i]);
                        }
                    }
                    if (trace != null)
                    {
                        trace.Data.Returned = t.Rows.Count;
                    }
                    return t;
                }
            }

            //If there is not enough in the memory cache search the db
            try
            {
                //Write the current memory cache to the db
                if (trace != null) trace.Data.Path = "Database";
                // Flushes first so the database read also sees rows that were only in memory.
                using (HistoryQueryTrace.Measure(trace, HistoryPhase.Save))
                SaveToDb();
                
                //Read the data from the db
                using (HistoryQueryTrace.Measure(trace, HistoryPhase.Sql))
                {
                    DataSet ds = new DataSet();
                    ds.Tables.Add(SqliteStore.ReadHistory(_arcServerCfg.Configuration.DbConnect,
                        DataSet.Tables[0], "Dx",
                        StoredColumns, sql, nmbrDesired, "Dts"));

                    //Add the FT skimmers to the result if we have to
                    if (ftSkimmers != null)
                    {
                        Debug.Assert(ds.Tables.Count == 1);
                        
                        //Add the FT skimmer rows
                        var dtCopy = ds.Tables[0];
                        foreach (DataRow dr in ftSkimmers.Rows)
                        {
                            var cpyRow = dtCopy.NewRow();

                            // Expression and read-only columns can't be assigned and compute their
                            // own values. Columns not present in the copied rows are left null.
                            foreach (DataColumn dc in dtCopy.Columns)
                            {
                                if ((dc.Expression != null) && (dc.Expression.Length > 0))
                                {
                                    continue;
                                }
                                
                                if (dc.ReadOnly == true)
                                {
                                    continue;
                                }

                                if (ftSkimmers.Columns.Contains(dc.ColumnName) == false)
                                {
                                    continue;
                                }

                                cpyRow[dc] = dr[dc.ColumnName];
                            }

                            dtCopy.Rows.Add(cpyRow);
                        }

                        //Only make the result the desired number of rows
                        //Sort it first so the most recent done remain
                        var dt2 = dtCopy.Clone();
                        // The merged result is sorted newest first and cut to nmbrDesired, so this
                        // path returns rows in descending order, unlike the ascending memory path.
                        var drs = dtCopy.Select("", "Dts DESC");
                        for (int i = 0; i < Math.Min(nmbrDesired, drs.Length); i++)
                        {
                            dt2.ImportRow(drs[i]);
                        }

                        if (trace != null)
                        {
                            trace.Data.Returned = dt2.Rows.Count;
                        }
                        return dt2;
                    }

                    if (trace != null) trace.Data.Returned = ds.Tables[0].Rows.Count;
                    return ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

            // Returned only when the database path throws, after the error is logged.
            return null;
        }
        string FormatHistoryFilter(string sql)
        {
            return DxHistoryFilterSql.TranslateSqlite(_filterValidationSchema, sql);
        }

        /// <summary>
        /// The filter must validate both as written and after FtFilterPolicy rewrites it. A
        /// FormatException from the rewrite makes it invalid.
        /// </summary>
        internal bool IsValidFilter(string sql)
        {
            sql = FilterPreparation.FirstValidHistoryPredicate(sql);
            if (!DxFilterValidator.IsValid(_filterValidationSchema, sql)) return false;
            try { return DxFilterValidator.IsValid(_filterValidationSchema, FtFilterPolicy.Apply(sql)); }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Formats a sql dx filter string
        /// </summary>
        /// <param name="sql"></param>
        /// <returns>A formatted sql string</returns>
        public string FormatSqlFilter(string sql) { return FormatSqlFilter(sql, false); }

        /// <summary>
        /// Formats filter text for one command and safely escapes text values for a subsequent command.
        /// </summary>
        /// <param name="sql">Sql text.</param>
        /// <param name="escapeTextValues">Escapes text values for a subsequent command.</param>
        /// <returns>The formatted expression.</returns>
        public string FormatSqlFilter(string sql, bool escapeTextValues)
        {
            string formattedSql = string.Empty;
            try
            {
                formattedSql = UtilsSql.FormatSqlFilter(sql, SqlFilterType.Dx, escapeTextValues);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

            return formattedSql;
        }
        /// <summary>
        /// Clears unneeded data from the cache.
        /// </summary>
        public void Maintenance()
        {
            //Write the dataset to the db
            SaveToDb();
            
            PrecisionTimer upd = new PrecisionTimer();
            upd.Start();

            //Purge data older than the purge time
            PurgeOldSpots();

            //Skimmer Dupe Cache
            //Clear out skimmer dupes that are older then eleven minutes
            SkimerDupeMaint();

            //Removes expired spots from the spot list cache
            FastFilterMaint();

            //Remove data in the dupecache to old to matter.
            DupeCacheMaint();

            upd.Stop();
            _log.Info(upd);
        }

        /// <summary>
        /// The cutoff is now minus CacheMinutes, truncated to a whole second. For example, 30
        /// minutes at 12:00:45.678 gives 11:30:45. Only Unchanged rows with a non-null Dts older
        /// than the cutoff are removed.
        /// </summary>
        internal void PurgeOldSpots()
        {
            try
            {
                lock (purgeGate)
                {
                    DataTable cached = DataSet.Tables[0];
                    DateTime timeLimit = DateTime.UtcNow.AddMinutes(-_arcServerCfg.Caches.Dx.CacheMinutes);
                    timeLimit = timeLimit.AddTicks(-(timeLimit.Ticks % TimeSpan.TicksPerSecond));
                    int rows;
                    lock (cached.Rows.SyncRoot) rows = cached.Rows.Count;

                    // Walks backwards so RemoveAt never shifts rows not yet visited. It works in
                    // batches of 512 and releases the lock and yields between batches so adders
                    // and readers can interleave. Rows appended after the first count are not
                    // visited in this run.
                    while (rows > 0)
                    {
                        lock (cached.Rows.SyncRoot)
                        {
                            int remainingAfterBatch = Math.Max(0, rows - 512);
                            while (rows > remainingAfterBatch)
                            {
                                DataRow dr = cached.Rows[--rows];
                                if (dr.RowState == DataRowState.Unchanged &&
                                    !dr.IsNull("Dts") && (DateTime)dr["Dts"] < timeLimit)
                                {
                                    cached.Rows.RemoveAt(rows);
                                }
                            }
                        }
                        Thread.Yield();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Maintains the SkimDupeCache.
        /// </summary>
        public void SkimerDupeMaint()
        {
            int nmbr = 0;

            DateTime fMin = DateTime.UtcNow.AddMinutes(- 11);
            foreach (var kvp in _skimDupeCache)
            {
                if (kvp.Value.LastNonDupeDts < fMin)
                {
                    nmbr++;
                    _skimDupeCache.TryRemove(kvp.Key, out _);
                }
            }
        }

        /// <summary>
        /// Maintains the FastFilter collection.
        /// </summary>
        public void FastFilterMaint()
        {
            //Remove filter data older than one minute
            string where = "DtsRx < #";
            string sql;
            DateTime dtRx = DateTime.UtcNow;
            // DB system minute must not depend on the host culture, and the filter expects UTC.
            dtRx = dtRx.AddMinutes(-1);
            // DataTable expressions need an invariant MM/dd/yyyy date literal between # signs. At
            // 12:00:30 UTC this builds "DtsRx < #" followed by today's date, "11:59:30" and "#".
            sql = where + dtRx.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#";

            //Remove the specified rows
            lock (_dsFastFilter.Tables[0].Rows.SyncRoot)
            {
                // Select returns a separate array, so removing rows from the table while looping
                // over it is allowed.
                foreach (var dr in _dsFastFilter.Tables[0].Select(sql))
                {
                    if (!dr.IsNull("Id")) _spotFilters.TryRemove((int)dr["Id"], out _);
                    _dsFastFilter.Tables[0].Rows.Remove(dr);
                }
            }
        }

        /// <summary>
        /// Maintains the Spotter Dupe cache.
        /// </summary>
        public void DupeCacheMaint()
        {
            int nmbr = 0;

            DateTime dtCache = DateTime.UtcNow.AddMinutes(- _arcServerCfg.Caches.Dx.CacheMinutes);
            foreach (var kvp in _dupeCache)
            {
                if (kvp.Value < dtCache)
                {
                    nmbr++;
                    _dupeCache.TryRemove(kvp.Key, out _);
                }
            }
        }

        #endregion
    }

}

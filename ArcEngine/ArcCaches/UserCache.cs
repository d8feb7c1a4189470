/*
 * Keeps every user profile in memory as one DataTable row of callsign, XML-serialized ArcUserCfg
 * and UTC timestamp, loaded from SQLite when constructed and written back by the save methods.
 * Logins read a profile through GetUserCfg, falling back to defaults built from the connection's
 * listener, and UpSert writes the session's configuration back into the table. PurgeExpired saves
 * pending edits before asking SavedDxFilterStore to purge and then drops matching rows. Every
 * member that touches the table takes one lock, which is the object SavedDxFilterStore exposes as
 * Gate, so this cache and that store never run their guarded work at the same time.
 */
using ArcEngine.ArcObjs;
using ArcEngine.ArcDatabase.Sqlite;
using ArcShared.ArcCfg;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ArcEngine.ArcCaches
{
    public sealed class UserCache 
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object _locker = ArcEngine.ArcDatabase.SavedDxFilterStore.Gate;
        /// <summary>
        /// Holds a single table; every other member reads it as Tables[0], so it must stay the only
        /// table.
        /// </summary>
        private DataSet _ds;
        private ObjectManager _om = ObjectManager.Instance;

        #region Constructor
        public UserCache()
        {
            // This empty schema table is what Load receives; if loading fails it stays in place,
            // and the cache starts with no users.
            _ds = new DataSet();
            _ds.Tables.Add(new DataTable("User"));
            _ds.Tables[0].Columns.Add(new DataColumn("Call", typeof(String)));
            _ds.Tables[0].Columns.Add(new DataColumn("Configuration", typeof(String)));
            _ds.Tables[0].Columns.Add(new DataColumn("Dts", typeof(DateTime)));

            lock (_locker)
            {
                try
                {
                    var timer = new PrecisionTimer();
                    timer.Start();
                    // Load returns the table that is used from here on; clearing first keeps the
                    // loaded table at index 0.
                    var table = SqliteProfileStore.Load(_om.ArcServerCfg.Configuration.LocalDbConnect, _ds.Tables[0]);
                    _ds.Tables.Clear();
                    _ds.Tables.Add(table);
                    timer.Stop();

                    _log.Info($"{timer}User cache {_ds.Tables[0].Rows.Count} users loaded");
                }
                catch (Exception e)
                {
                    // Only the message is logged and construction continues, so a failed load is
                    // not visible to callers.
                    _log.Error(e.Message);
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Doubles single quotes so the callsign stays a literal inside a DataTable.Select
        /// expression: O'K becomes Call = 'O''K'. Null is treated as an empty string.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        static void UpdateDataRowFromUserCfg(DataRow row, ArcConnect arcBase)
        {
            row["Call"] = arcBase.Call;
            row["Configuration"] = XmlSerializationHelper.Serialize<ArcUserCfg>(arcBase.Cfg);
            // Every write stamps the current UTC time, so PurgeExpired treats a row touched here
            // as recent.
            row["Dts"] = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates only the first matching row, or appends a new one; the change stays in memory
        /// and shows in HasUnsavedChanges until one of the save methods runs.
        /// </summary>
        internal void UpSert(ArcConnect arcBase)
        {
            lock(_locker)
            {
                var rows = _ds.Tables[0].Select($"Call = '{EscapeFilterValue(arcBase.Call)}'");

                if (rows.Length > 0)
                {
                    UpdateDataRowFromUserCfg(rows[0], arcBase);
                }
                else
                {
                    var row = _ds.Tables[0].NewRow();
                    UpdateDataRowFromUserCfg(row, arcBase);
                    _ds.Tables[0].Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// User login - the stored profile is loaded when there is one. With no stored profile,
        /// or when it cannot be read, a new configuration with the listener's default filters is used.
        /// </summary>
        internal ArcUserCfg GetUserCfg(ArcConnect arcBase)
        {
            lock(_locker)
            {
                // Defaults are built on every call, before the lookup. A readable stored profile
                // replaces them entirely; when Deserialize throws, the assignment never happens
                // and these defaults with the callsign are returned.
                var cfg = new ArcUserCfg();
                cfg.Dx.Filter = GetDefaultDxFilter(arcBase);
                cfg.Ann.Filter = GetDefaultAnnFilter(arcBase);
                cfg.Wx.Filter = GetDefaultWxFilter(arcBase);
                cfg.Call = arcBase.Call;

                var rows = _ds.Tables[0].Select($"Call = '{EscapeFilterValue(arcBase.Call)}'");
                if (rows.Length > 0)
                {
                    var configuration = rows[0]["Configuration"].ToString();
                    try
                    {
                        cfg = XmlSerializationHelper.Deserialize<ArcUserCfg>(configuration);
                        // Profiles saved without Wcy settings get an empty WcyCfg so callers can
                        // use it without a null check.
                        if (cfg.Wcy == null) cfg.Wcy = new ArcShared.ArcCfg.WcyCfg();
                    }
                    catch (Exception e)
                    {
                        _log.Warn($"Unreadable saved profile for {arcBase.Call}; using the configured new-login defaults for this connection. The reconstructed profile will replace the unreadable record when the session is saved. Cause: {e.GetType().Name}");
                    }
                    return cfg;
                }

                return cfg;
            }
        }

        /// <summary>
        /// Tests only that a row exists for the callsign; the stored XML is not read.
        /// </summary>
        internal bool IsUser(string call)
        {
            lock (_locker)
            {
                var rows = _ds.Tables[0].Select($"[Call] = '{EscapeFilterValue(call)}'");
                return rows.Length > 0;
            }
        }

        // Read-only lookup of a stored profile's grid square by callsign. It does not block:
        // when the lock cannot be taken within a short wait, or the profile is missing or
        // unreadable, null is returned.
        internal string GetStationGrid(string call)
        {
            // Waits at most 50 ms; a busy lock returns null just like a missing profile, so
            // callers cannot tell the two apart.
            if (!Monitor.TryEnter(_locker, 50))
            {
                return null;
            }
            try
            {
                // Scans rows with an ordinal, case-insensitive comparison rather than a Select
                // expression.
                var row = _ds.Tables[0].Rows.Cast<DataRow>()
                    .FirstOrDefault(r => string.Equals(Convert.ToString(r["Call"]), call, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    return null;
                }
                try
                {
                    var cfg = XmlSerializationHelper.Deserialize<ArcUserCfg>(Convert.ToString(row["Configuration"]));
                    return cfg?.Station != null ? cfg.Station.GridSq : null;
                }
                catch
                {
                    return null;
                }
            }
            finally
            {
                Monitor.Exit(_locker);
            }
        }

        /// <summary>
        /// The callsign is first mapped through SavedDxFilterStore.Owner, and that value is used
        /// for the lookup and messages. Returns false when no row exists, and true with an empty
        /// string when the stored filter is null. An unreadable profile throws FormatException
        /// instead of returning false; only the exception type is logged, and the row is left
        /// unchanged.
        /// </summary>
        internal bool TryGetDxFilter(string call, out string expression)
        {
            call = ArcEngine.ArcDatabase.SavedDxFilterStore.Owner(call);
            lock (_locker)
            {
                expression = null;
                var rows = _ds.Tables[0].Select($"[Call] = '{EscapeFilterValue(call)}'");
                if (rows.Length == 0)
                {
                    return false;
                }

                try
                {
                    var cfg = XmlSerializationHelper.Deserialize<ArcUserCfg>(rows[0]["Configuration"].ToString());
                    if (cfg == null || cfg.Dx == null)
                    {
                        throw new InvalidOperationException("Missing DX configuration.");
                    }
                    expression = cfg.Dx.Filter ?? "";
                    return true;
                }
                catch (Exception e)
                {
                    _log.Warn($"Cannot read DX filter for {call}; profile unchanged. Cause: {e.GetType().Name}");
                    throw new FormatException($"The DX filter for {call} could not be read. Please contact your sysop.");
                }
            }
        }

        internal bool HasUnsavedChanges
        {
            get
            {
                lock(_locker)
                {
                    // True when any row in the DataSet has pending added or modified state.
                    return _ds != null && _ds.HasChanges();
                }
            }
        }

        /// <summary>
        /// Swallows any save failure and logs only its message; callers that must react use the
        /// OrThrow variants.
        /// </summary>
        public void SaveToDb()
        {
            try
            {
                SaveToDbOrThrow();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }
        }

        internal void SaveToDbOrThrow()
        {
            SaveRowsToDbOrThrow(null);
        }

        internal void SaveUserToDbOrThrow(string call)
        {
            SaveRowsToDbOrThrow(call);
        }

        /// <summary>
        /// Passes the callsign to Save, or null for the whole-table save, and logs only when Save
        /// reports at least one row.
        /// </summary>
        private void SaveRowsToDbOrThrow(string call)
        {
            lock (_locker)
            {
                var timer = new PrecisionTimer();
                timer.Start();
                var rowCount = SqliteProfileStore.Save(_om.ArcServerCfg.Configuration.LocalDbConnect, _ds.Tables[0], call);
                timer.Stop();
                if (rowCount > 0)
                {
                    _log.Info($"{timer}User cache: {rowCount} rows saved to Db.");
                }
            }
        }

        /// <summary>
        /// Saves first, so in-memory edits reach the database before the purge; if that save
        /// throws, nothing is purged. The nested lock is re-entered by the same thread. A row is
        /// dropped only when Purge returned its callsign, its Dts is set, and Dts is earlier than
        /// cutoff. A row older than cutoff whose call Purge did not return stays.
        /// </summary>
        internal void PurgeExpired(DateTime cutoff)
        {
            lock (_locker)
            {
                SaveToDbOrThrow();
                var historyCalls = new HashSet<string>(
                    ArcEngine.ArcDatabase.SavedDxFilterStore.Purge(_om.ArcServerCfg.Configuration.LocalDbConnect, cutoff),
                    StringComparer.OrdinalIgnoreCase);
                var table = _ds.Tables[0];
                // Walks backwards so RemoveAt never shifts rows that have not been visited yet.
                for (int index = table.Rows.Count - 1; index >= 0; index--)
                {
                    if (historyCalls.Contains(Convert.ToString(table.Rows[index]["Call"])) &&
                        !table.Rows[index].IsNull("Dts") &&
                        Convert.ToDateTime(table.Rows[index]["Dts"]) < cutoff)
                    {
                        table.Rows.RemoveAt(index);
                    }
                }
            }
        }

        // Startup validation - one Deserialize per saved profile. Unreadable profiles are
        // logged and their saved records are left unchanged.
        public void ValidateCfg()
        {
            // The timing includes the wait for the lock.
            var timer = new PrecisionTimer();
            timer.Start();
            lock(_locker)
            {
                // Select("") returns every row, so each stored profile is deserialized once.
                foreach (System.Data.DataRow row in _ds.Tables[0].Select(""))
                {
                try
                {
                    var cfg = XmlSerializationHelper.Deserialize<ArcUserCfg>(row["Configuration"].ToString());
                    // Back-fill: a saved profile without Wcy settings deserializes to null.
                    if (cfg.Wcy == null) cfg.Wcy = new ArcShared.ArcCfg.WcyCfg();
                }
                catch (Exception)
                {
                    string call = row["Call"].ToString();
                    // Only a warning with the callsign is logged; the row and its XML are not
                    // modified here.
                    _log.Warn($"Deferred unreadable saved profile recovery for {call}; the original record is retained until that user logs in and the listener-specific defaults can be applied.");
                }
                }
                timer.Stop();
                _log.Info($"{timer}User configurations validated: {_ds.Tables[0].Select("").Length}");
            }
            // Runs after the lock is released and logs any failure instead of throwing.
            SaveToDb();
        }
        #endregion

        #region DX

        /// <summary>
        /// The count of unreadable profiles is dropped; use GetDxFiltersWithDiagnostics to get it.
        /// </summary>
        internal System.Collections.Generic.List<string> GetDxFilters()
        {
            int skipped;
            return GetDxFiltersWithDiagnostics(out skipped);
        }

        internal List<string> GetDxFiltersWithDiagnostics(out int skipped)
        {
            return CollectDxFilters(false, out skipped);
        }

        internal List<string> GetDxFilterReport(out int skipped)
        {
            return CollectDxFilters(true, out skipped);
        }

        /// <summary>
        /// Backslashes are escaped first so the ones inserted for CR, LF and tab are not doubled
        /// again: a value with a line break between a and b becomes a, backslash, n, b on one line.
        /// Null becomes an empty string.
        /// </summary>
        private static string ExportValue(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\r", "\\r")
                .Replace("\n", "\\n").Replace("\t", "\\t");
        }

        /// <summary>
        /// Without details, each readable profile adds its raw, unescaped Dx.Filter. With details,
        /// each adds a multi-line record ending in "---" with every free-text value escaped. Each
        /// unreadable profile increments skipped; in detail mode it also adds a status record, so
        /// the report still lists every row.
        /// </summary>
        private List<string> CollectDxFilters(bool details, out int skipped)
        {
            skipped = 0;
            var filters = new List<string>();
            lock (_locker)
            {
                foreach (DataRow row in _ds.Tables[0].Select(""))
                {
                    var call = row.Table.Columns.Contains("Call") ? row["Call"].ToString() : "(unknown)";
                    try
                    {
                        var cfg = XmlSerializationHelper.Deserialize<ArcUserCfg>(row["Configuration"].ToString());
                        if (!details)
                        {
                            filters.Add(cfg.Dx.Filter);
                        }
                        else
                        {
                            var safeName = ExportValue(cfg.Station == null ? null : cfg.Station.Name);
                            var safeMelmelio = ExportValue(cfg.Station == null ? null : cfg.Station.Melmelio);
                            var safeGrid = ExportValue(cfg.Station == null ? null : cfg.Station.GridSq);
                            var record = new System.Text.StringBuilder();
                            record.AppendLine("Callsign: " + ExportValue(call));
                            record.AppendLine("Name: " + safeName);
                            record.AppendLine("MELMELIO: " + safeMelmelio);
                            record.AppendLine("Grid: " + safeGrid);
                            record.AppendLine("DX mode: " + cfg.Dx.Mode.ToString());
                            record.AppendLine("DX output: " + cfg.Dx.Output.ToString());
                            record.AppendLine("SHOW/DX count: " +
                                cfg.Dx.NmbrSpots.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            record.AppendLine("Filter: " + ExportValue(cfg.Dx.Filter));
                            record.Append("---");
                            filters.Add(record.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        if (details) filters.Add("Callsign: " + ExportValue(call) + Environment.NewLine +
                            "Status: Unreadable profile; DX filter unavailable. Stored profile retained; no settings reset." +
                            Environment.NewLine + "---");
                        // Only the logged callsign is cleaned: control characters are removed and
                        // the result is cut to 32 characters. The report record above uses the
                        // escaped form.
                        call = new string(call.Where(c => !char.IsControl(c)).Take(32).ToArray());
                        _log.Warn("Skipped unreadable profile during DX filter export: call=" + call +
                            "; stored XML retained; no settings reset.", ex);
                    }
                }
            }
            return filters;
        }

        string GetDefaultDxFilter(ArcConnect arcBase)
        {
            // A connection without a listener gets an empty filter instead of a listener default.
            if (arcBase.Io == null) return string.Empty;

            string reason;
            var result = FilterPreparation.ResolveDxDefault(
                arcBase.Om.Caches.Dx.DataSet.Tables[0],
                arcBase.Io.IoCfg.DefaultDxFilter,
                arcBase.Call,
                out reason);
            // Any reason other than this exact text is logged as a warning, but the resolved
            // result is still returned.
            if (reason != "Validated sysop DX default")
            {
                _log.Warn($"DX default for {arcBase.Call}: {reason}");
            }
            return result;
        }

        string GetDefaultAnnFilter(ArcConnect arcBase)
        {
            if (arcBase.Io == null) return string.Empty;

            var filter = arcBase.Io.IoCfg.DefaultAnnFilter;
            // The listener's raw default is passed through the Ann cache's FormatSqlFilter before
            // being stored in the configuration.
            return arcBase.Om.Caches.Ann.FormatSqlFilter(filter);
        }

        string GetDefaultWxFilter(ArcConnect arcBase)
        {
            if (arcBase.Io == null) return string.Empty;

            var filter = arcBase.Io.IoCfg.DefaultWxFilter;
            // The Wx default is formatted by the same Ann cache method as the announcement
            // default.
            return arcBase.Om.Caches.Ann.FormatSqlFilter(filter);
        }
        #endregion
    }
}

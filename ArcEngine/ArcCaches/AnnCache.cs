/*
 * Keeps announcement spots in an in-memory DataTable, rejects repeats by their dupe key, and hands
 * rows to the SQLite helpers SqliteStore and HistoryWriteRuntime. AddSpot puts each accepted spot
 * into the main table's path and a copy into a second temporary table, which CleanTempCache later
 * empties by Id. Maintenance first runs the save, then drops old Unchanged rows past the
 * configured cache minutes. GetDataTable answers filter queries from memory when enough rows match
 * and otherwise saves and reads from the store. One static lock guards the main table and another
 * guards the temporary table.
 */
namespace ArcEngine.ArcCaches
{
    #region Directives and Namespace

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Reflection;
    using log4net;
    using ArcInterfaces;
    using ArcInterfaces.Spots;
    using ArcEngine.ArcServerConfig;
    using ArcShared;
    using ArcShared.ArcUtils;

    #endregion

    public sealed class AnnCache
    {
        #region Locals

        /// <summary>
        /// Columns handed to the SQLite store for this table; Id and DupeKey are kept in memory but
        /// left out of this list.
        /// </summary>
        private static readonly string[] StoredColumns =
        {
            "To", "Msg", "Spotter", "SpotterCty", "SpotterState", "SpotterCont", "SpotterNode", "SysopFlag", "Route", "Dts"
        };
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so every AnnCache instance shares this lock for its own main DataSet; AddSpot
        /// takes it before _dsTmpLocker, which fixes that nesting order.
        /// </summary>
        private static readonly object _dsLocker = new object();
        private static readonly object _dsTmpLocker = new object();
        /// <summary>
        /// Second table with the same schema as DataSet; AddSpot copies each accepted row here and
        /// CleanTempCache removes it again by Id.
        /// </summary>
        private readonly DataSet _dsTmp;
        private readonly ArcServerCfg _arcServerCfg;

        /// <summary>
        /// Main "Ann" table; except PurgeOldSpots, which relies on its caller, methods of this
        /// class read and change it under _dsLocker.
        /// </summary>
        public DataSet DataSet { get; private set; }
        #endregion

        #region Constructors

        public AnnCache(ArcServerCfg arcServerCfg)
        {
            _arcServerCfg = arcServerCfg;
            // Both tables come from BuildDataSet, so rows copied from one into the other keep
            // matching columns.
            DataSet = BuildDataSet();
            _dsTmp = BuildDataSet();

            _log.Info("Ann Cache Loaded");
        }
        #endregion

        #region Cache control

        public void Init()
        {
        }

        public void Maintenance()
        {
            // Runs before the purge lock is taken; SaveToDb takes _dsLocker itself.
            SaveToDb();

            lock (_dsLocker)
            {
                var pt = new PrecisionTimer();
                pt.Start();
                // PurgeOldSpots takes no lock of its own, so it runs here inside _dsLocker.
                PurgeOldSpots();
                pt.Stop();
                _log.Info(pt);
            }
        }

        internal void PurgeOldSpots()
        {
            try
            {
                // Builds a DataTable filter with a # date literal in the invariant culture; with
                // CacheMinutes 60 at 12:00 UTC, rows whose DTS is before 11:00 match.
                var sql = "DTS < #" +
                          DateTime.UtcNow.AddMinutes(-_arcServerCfg.Caches.Ann.CacheMinutes)
                              .ToString(CultureInfo.InvariantCulture) + "#";

                // Select returns an array, so removing rows inside the loop does not disturb the
                // enumeration.
                foreach (var row in DataSet.Tables[0].Select(sql))
                {
                    // Only Unchanged rows are dropped; rows in the Added or Modified state stay
                    // even when they are old.
                    if (row.RowState == DataRowState.Unchanged)
                    {
                        DataSet.Tables[0].Rows.Remove(row);
                    }
                }
            }
            catch (Exception error)
            {
                // Any failure stops the purge for this round; rows already removed stay removed.
                _log.Error(error.Message);
            }
        }

        /// <summary>
        /// Creates the twelve-column "Ann" schema used by both DataSet and _dsTmp; Dts is the only
        /// DateTime column and Id the only int.
        /// </summary>
        private DataSet BuildDataSet()
        {
            var ds = new DataSet
            {
                Tables = { new DataTable("Ann") }
            };

            ds.Tables[0].Columns.Add(new DataColumn("To", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("Msg", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("Spotter", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("SpotterNode", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("SpotterCty", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("SpotterState", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("SpotterCont", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("Dts", typeof (DateTime)));
            ds.Tables[0].Columns.Add(new DataColumn("SysopFlag", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("Route", typeof (string)));
            ds.Tables[0].Columns.Add(new DataColumn("Id", typeof (int)));
            ds.Tables[0].Columns.Add(new DataColumn("DupeKey", typeof (string)));

            return ds;
        }

        /// <summary>
        /// Returns true when the spot was a duplicate or adding it failed, and false only when a
        /// new row was accepted.
        /// </summary>
        public bool AddSpot(AnnWxSpot annWx)
        {
            try
            {
                lock (_dsLocker)
                {
                    // IsDupe locks _dsLocker again; Monitor locks are reentrant, so this nested
                    // lock does not block.
                    var dupe = IsDupe(annWx);
                    if (!dupe)
                    {
                        var dr = DataSet.Tables[0].NewRow();
                        dr["To"] = annWx.To;
                        // Msg is the only field passed through ScrubSql before storage.
                        dr["Msg"] = annWx.Msg.ScrubSql();
                        dr["Spotter"] = annWx.Spotter;
                        dr["SpotterCty"] = annWx.SpotterCty;
                        dr["SpotterState"] = annWx.SpotterState;
                        dr["SpotterCont"] = annWx.SpotterCont;
                        dr["SpotterNode"] = annWx.SpotterNode;
                        dr["SysopFlag"] = annWx.SysopFlag;
                        dr["Route"] = annWx.Route;
                        dr["DupeKey"] = annWx.DupeKey;
                        dr["Id"] = annWx.Id;
                        // "DTS" resolves to the "Dts" column because DataTable column lookups
                        // ignore case when no two names differ only by case.
                        dr["DTS"] = annWx.Dts;
                        // The row from NewRow is not in DataSet's rows at this point; this call
                        // receives it along with the table, the table name, StoredColumns and
                        // _dsLocker.
                        ArcEngine.ArcDatabase.Sqlite.HistoryWriteRuntime.Admit(
                            _arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Ann", StoredColumns,
                            _dsLocker, dr, true);

                        // Taken while _dsLocker is still held, so the order is always _dsLocker
                        // then _dsTmpLocker.
                        lock (_dsTmpLocker)
                        {
                            // Copies the row into _dsTmp so CleanTempCache can later find it by
                            // Id.
                            _dsTmp.Tables[0].ImportRow(dr);
                        }
                    }

                    return dupe;
                }
            }
            catch (Exception error)
            {
                _log.Error(error.Message);
            }

            // Reached only after an exception; a failed add is reported as true, the same as a
            // duplicate.
            return true;
        }

        private bool IsDupe(AnnWxSpot annWx)
        {
            lock (_dsLocker)
            {
                // A null key is compared as empty, and single quotes are doubled so the key stays
                // one string literal: O'Neil becomes 'O''Neil'.
                var dupeKey = (annWx.DupeKey ?? string.Empty).Replace("'", "''");
                // Any existing row with an equal DupeKey counts; the comparison follows the
                // table's CaseSensitive setting, false by default.
                return DataSet.Tables[0].Select("DupeKey = '" + dupeKey + "'").Length > 0;
            }
        }

        /// <summary>
        /// True when at least one row matches the filter; a malformed filter throws to the caller,
        /// unlike IsValidFilter.
        /// </summary>
        internal bool IsFilterOk(string sql)
        {
            lock (_dsLocker)
            {
                return DataSet.Tables[0].Select(sql).Length > 0;
            }
        }

        /// <summary>
        /// Removes at most one row from _dsTmp, the first whose Id equals id.
        /// </summary>
        public void CleanTempCache(int id)
        {
            try
            {
                lock (_dsTmpLocker)
                {
                    foreach (DataRow row in _dsTmp.Tables[0].Rows)
                    {
                        if (id == (int) row["Id"])
                        {
                            _dsTmp.Tables[0].Rows.Remove(row);
                            // Stopping right after Remove matters, because continuing a foreach
                            // over Rows after removing one throws.
                            break;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Errors such as a non-int value in Id are logged with the id and not rethrown.
                _log.Error(id + " - " + error.Message);
            }
        }

        public void SaveToDb()
        {
            lock (_dsLocker)
            {
                try
                {
                    var pt = new PrecisionTimer();
                    pt.Start();
                    // Receives the whole main table and StoredColumns and returns the count logged
                    // below; holding _dsLocker keeps AddSpot from changing the table meanwhile.
                    int rows = ArcEngine.ArcDatabase.Sqlite.SqliteStore.InsertAddedRows(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Ann", StoredColumns);
                    pt.Stop();
                    _log.Debug(pt + "ANN cache: " + rows + " rows saved to Db.");
                }
                catch (Exception error)
                {
                    _log.Error(error.Message);
                }
            }
        }

        /// <summary>
        /// Rows are sorted by DTS ascending; with nmbrDesired 10, twelve matches are all returned
        /// from memory while four fall through to the store, and a value of 0 or less is always
        /// served from memory.
        /// </summary>
        public DataTable GetDataTable(string sql, int nmbrDesired)
        {
            DataRow[] results;

            lock (_dsLocker)
            {
                results = DataSet.Tables[0].Select(sql, "DTS");

                if (results.Length >= nmbrDesired)
                {
                    // Clone copies only the schema, so the result holds its own copies of the rows
                    // and not the cached ones.
                    var dtResults = DataSet.Tables[0].Clone();
                    foreach (var row in results)
                    {
                        dtResults.ImportRow(row);
                    }

                    return dtResults;
                }
            }

            // The lock is released here; SaveToDb takes it again before ReadHistory queries the
            // store with the same filter, count and "Dts" ordering column.
            try
            {
                SaveToDb();
                return ArcEngine.ArcDatabase.Sqlite.SqliteStore.ReadHistory(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Ann", StoredColumns, sql, nmbrDesired, "Dts");
            }
            catch (Exception error)
            {
                _log.Error(error.Message);
            }

            // Null means the store path failed, so callers must handle it.
            return null;
        }
        #endregion
        #region Queries

        /// <summary>
        /// Tests a filter by running it with the same DTS sort GetDataTable uses; any exception,
        /// whether from parsing or evaluating against current rows, gives false.
        /// </summary>
        internal bool IsValidFilter(string sql)
        {
            lock (_dsLocker)
            {
                try
                {
                    DataSet.Tables[0].Select(sql, "DTS");
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Rewrites the filter through the FormatSqlFilter string extension in Announce mode; on an
        /// error it logs and returns an empty string.
        /// </summary>
        public string FormatSqlFilter(string sql)
        {
            var newSql = string.Empty;

            try
            {
                newSql = sql.FormatSqlFilter(SqlFilterType.Announce);
            }
            catch (Exception error)
            {
                _log.Error(error.Message);
            }

            return newSql;
        }
        #endregion
    }
}

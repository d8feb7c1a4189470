/*
 * Caches recent WX announcements in memory, rejects repeats by DupeKey and stages new rows for the
 * SQLite store. AddSpot adds each new row to the main table and a copy to a second table with the
 * same columns. CleanTempCache later removes that copy by Id. Maintenance saves Added rows and
 * then purges old ones. GetDataTable answers from memory when enough rows match, and otherwise
 * flushes and reads history from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcInterfaces.Spots;
using ArcShared.ArcUtils;
using Microsoft.Data.Sqlite;
using log4net;
using System.Reflection;

namespace ArcEngine.ArcCaches;

public sealed class WxCache
{
    private readonly DataSet _dsTmp;
    private readonly ArcServerCfg _arcServerCfg;
    private static readonly string[] StoredColumns =
    {
        "To", "Msg", "Spotter", "SpotterCty", "SpotterState", "SpotterCont",
        "SpotterNode", "SysopFlag", "Route", "Dts"
    };

    internal DataSet DataSet { get; private set; }

    public WxCache(ArcServerCfg arcServerCfg)
    {
        _arcServerCfg = arcServerCfg;
        DataSet = BuildDataSet();
        _dsTmp = BuildDataSet();
        _log.Info("WX Cache Loaded");
    }

    public void Maintenance()
    {
        SaveToDb();
        
        lock (_locker)
        {
            var pt = new PrecisionTimer();
            pt.Start();
            // Runs with the lock held, since PurgeOldSpots takes no lock of its own.
            PurgeOldSpots();
            pt.Stop();
            _log.Info(pt);
        }
    }

    internal void PurgeOldSpots()
    {
        try
        {
            var sql = "DTS < #";
            var cacheMinutes = _arcServerCfg.Caches.Wx.CacheMinutes;
            // Builds a filter of the form DTS < #date#, formatted with the invariant culture for
            // the DataTable expression parser. Example: with CacheMinutes at 60, rows stamped more
            // than an hour ago match.
            sql += DateTime.UtcNow.AddMinutes((-cacheMinutes)).ToString(CultureInfo.InvariantCulture) + "#";
            var rows = DataSet.Tables[0].Select(sql);
            foreach (var row in rows)
            {
                // Only Unchanged rows are removed, so a row still in the Added state stays in
                // memory.
                if (row.RowState == DataRowState.Unchanged) DataSet.Tables[0].Rows.Remove(row);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
    }

    private DataSet BuildDataSet()
    {
        var ds = new DataSet { Tables = { new DataTable("Wx") } };
        ds.Tables[0].Columns.Add(new DataColumn("To", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("Msg", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("Spotter", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("SpotterNode", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("SpotterCty", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("SpotterState", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("SpotterCont", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("SysopFlag", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("Route", typeof(string)));
        // Id and DupeKey are absent from StoredColumns, the list passed to every store call.
        ds.Tables[0].Columns.Add(new DataColumn("Id", typeof(int)));
        ds.Tables[0].Columns.Add(new DataColumn("DupeKey", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("Dts", typeof(DateTime)));

        return ds;
    }

    public bool AddSpot(AnnWxSpot annWx)
    {
        try
        {
            lock (_locker)
            {
                var dupe = IsDupe(annWx);

                if (!dupe)
                {
                    var row = DataSet.Tables[0].NewRow();
                    row["To"] = annWx.To;
                    row["Msg"] = UtilsSql.ScrubSql(annWx.Msg);
                    row["Spotter"] = annWx.Spotter;
                    row["SpotterCty"] = annWx.SpotterCty;
                    row["SpotterState"] = annWx.SpotterState;
                    row["SpotterCont"] = annWx.SpotterCont;
                    row["SpotterNode"] = annWx.SpotterNode;
                    row["SysopFlag"] = annWx.SysopFlag;
                    row["Route"] = annWx.Route;
                    row["DupeKey"] = annWx.DupeKey;
                    row["Id"] = annWx.Id;
                    // DataTable column names match without regard to case, so DTS sets the Dts
                    // column.
                    row["DTS"] = annWx.Dts;
                    HistoryWriteRuntime.Admit(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Wx", StoredColumns, _locker, row, true);

                    // The temporary lock is taken while _locker is held. CleanTempCache takes only
                    // the temporary lock, so the two locks are never taken in the other order.
                    lock (_tmpLocker) { _dsTmp.Tables[0].ImportRow(row); }
                }

                return dupe;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }

        // Any exception is reported as a duplicate, so the caller treats the announcement as not
        // added.
        return true;
    }

    private bool IsDupe(AnnWxSpot annWx)
    {
        // Single quotes are doubled so the key stays a literal inside the filter expression, and a
        // null key gives the empty literal.
        var sql = "DupeKey = '" + annWx.DupeKey?.Replace("'", "''") + "'";
        var rows = DataSet.Tables[0].Select(sql);
        return rows.Length > 0;
    }

    internal bool IsFilterOk(string sql)
    {
        lock (_locker)
        {
            var rows = DataSet.Tables[0].Select(sql);
            // True when at least one cached row matches; an invalid expression throws to the
            // caller.
            return rows.Length > 0;
        }
    }

    internal void CleanTempCache(int id)
    {
        try
        {
            lock (_tmpLocker)
            {
                var rows = _dsTmp.Tables[0].Rows;
                foreach (DataRow row in rows)
                {
                    var aId = (int)(row["Id"]);
                    if (id == aId)
                    {
                        _dsTmp.Tables[0].Rows.Remove(row);
                        // The break ends the loop right after the removal, which would otherwise
                        // break the enumeration. Only the first row with this Id is removed.
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error($"{id} - {ex.Message}");
        }
    }
    
    public void SaveToDb() {
        lock (_locker) {
            try {
                var timer = new PrecisionTimer();
                timer.Start();
                var count = SqliteStore.InsertAddedRows(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Wx", StoredColumns);
                timer.Stop();
                _log.Debug($"{timer}WX cache: {count} rows saved to Db.");
            } catch(Exception ex) {
                _log.Error(ex.Message);
            }
        }
    }

    public DataTable GetDataTable(string sql, int nmbrDesired)
    {
        DataRow[] rows;
        lock (_locker) {
            rows = DataSet.Tables[0].Select(sql, "DTS");
            // All matching rows come back sorted by DTS, even when there are more than requested.
            // Example: with nmbrDesired 5, eight matches return all eight, while three matches
            // send the read to the database.
            if (rows.Length >= nmbrDesired) {
                // Clone copies only the schema, and ImportRow copies each row, so the returned
                // table is separate from the cache.
                var ds = DataSet.Tables[0].Clone();
                foreach (var row in rows) { ds.ImportRow(row); }
                return ds;
            }
        }
        
        try {
            SaveToDb();
            return SqliteStore.ReadHistory(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Wx", StoredColumns, sql, nmbrDesired, "Dts");
        }  
        catch (Exception ex) {
            _log.Error(ex.Message);
        }
        return null;
    }

    internal bool IsValidFilter(string sql)
    {
        lock (_locker) {
            try {
                // A filter counts as valid when Select parses and runs it without throwing, and
                // the rows it returns are discarded.
                DataSet.Tables[0].Select(sql, "DTS");
                return true;
            }  
            catch (Exception) {
                return false;
            }
        }
    }

    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Static, so every instance shares the lock that guards DataSet and the duplicate check.
    /// </summary>
    private static readonly object _locker = new();
    private static readonly object _tmpLocker = new();
}

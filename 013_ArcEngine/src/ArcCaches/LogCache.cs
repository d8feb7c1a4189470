using System;
using System.Data;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcObjs.Log;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Holds connection events in the "Log" table: written behind to the database, kept in memory for
/// the configured minutes, and read back by SHOW/LOG.
/// </summary>
public sealed class LogCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly string[] StoredColumns = { "Dts", "Call", "Event", "IoDevice", "IpAddress" };
    private readonly object _locker = new object();
    private readonly ArcServerCfg _arcServerCfg;

    internal DataSet DataSet { get; private set; }

    public LogCache(ArcServerCfg arcServerCfg)
    {
        _arcServerCfg = arcServerCfg;
        DataSet = new DataSet { Tables = { new DataTable("Log") } };
        DataSet.Tables[0].Columns.Add(new DataColumn("Dts", typeof(DateTime)));
        DataSet.Tables[0].Columns.Add(new DataColumn("Call", typeof(string)));
        DataSet.Tables[0].Columns.Add(new DataColumn("Event", typeof(string)));
        DataSet.Tables[0].Columns.Add(new DataColumn("IoDevice", typeof(string)));
        DataSet.Tables[0].Columns.Add(new DataColumn("IpAddress", typeof(string)));
        _log.Info("Log Cache Loaded");
    }

    /// <summary>
    /// Adds one event; failures are logged and the event is dropped.
    /// </summary>
    public void Add(LogEntry entry)
    {
        if (entry == null) return;
        try
        {
            lock (_locker)
            {
                var row = DataSet.Tables[0].NewRow();
                row["Dts"] = entry.Dts;
                row["Call"] = entry.Call ?? string.Empty;
                row["Event"] = entry.Event ?? string.Empty;
                row["IoDevice"] = entry.IoDevice ?? string.Empty;
                row["IpAddress"] = entry.IpAddress ?? string.Empty;
                HistoryWriteRuntime.Admit(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Log", StoredColumns, _locker, row, true);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
    }

    public void Maintenance()
    {
        // Saving comes first; the purge removes only Unchanged rows.
        SaveToDb();
        lock (_locker)
        {
            try
            {
                var limit = DateTime.UtcNow.AddMinutes(-_arcServerCfg.Caches.Log.CacheMinutes);
                var sql = "Dts < #" + limit.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#";
                foreach (var row in DataSet.Tables[0].Select(sql))
                {
                    if (row.RowState == DataRowState.Unchanged) DataSet.Tables[0].Rows.Remove(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

    public void SaveToDb()
    {
        lock (_locker)
        {
            try
            {
                var timer = new PrecisionTimer();
                timer.Start();
                var count = SqliteStore.InsertAddedRows(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Log", StoredColumns);
                timer.Stop();
                _log.Debug($"{timer}Log cache: {count} rows saved to Db.");
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

    /// <summary>
    /// Matching events, oldest first: from memory when at least nmbrDesired match, otherwise the
    /// newest nmbrDesired from the database. A failed database read gives an empty array.
    /// </summary>
    public DataRow[] GetDataRow(string sql, int nmbrDesired)
    {
        DataTable copy;
        lock (_locker)
        {
            // The matches are copied under the lock, so maintenance removing cached rows later
            // cannot detach rows the caller is still reading.
            copy = DataSet.Tables[0].Clone();
            foreach (var row in DataSet.Tables[0].Select(sql, "Dts")) copy.ImportRow(row);
        }
        if (copy.Rows.Count >= nmbrDesired)
        {
            return copy.Select();
        }
        try
        {
            SaveToDb();
            var history = SqliteStore.ReadHistory(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Log", StoredColumns, sql, nmbrDesired, "Dts");
            return history.Select(string.Empty, "Dts");
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
        return new DataRow[0];
    }

    /// <summary>
    /// Formats SHOW/LOG filter words; an empty string when they cannot be formatted.
    /// </summary>
    public string FormatSqlFilter(string sql, bool escapeTextValues)
    {
        try
        {
            return UtilsSql.FormatSqlFilter(sql, SqlFilterType.Evaluation, escapeTextValues);
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
        return string.Empty;
    }
}

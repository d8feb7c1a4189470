using System;
using System.Data;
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
public sealed class LogCache : MinutesHistoryCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly string[] StoredColumns = { "Dts", "Call", "Event", "IoDevice", "IpAddress" };

    protected override int CacheMinutes => _arcServerCfg.Caches.Log.CacheMinutes;

    public LogCache(ArcServerCfg arcServerCfg) : base(arcServerCfg, "Log", StoredColumns, _log)
    {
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

    /// <summary>
    /// Matching events, oldest first: from memory when at least nmbrDesired match, otherwise the
    /// newest nmbrDesired from the database. A failed database read gives an empty array.
    /// </summary>
    public DataRow[] GetDataRow(string sql, int nmbrDesired) => GetRows(sql, nmbrDesired) ?? new DataRow[0];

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

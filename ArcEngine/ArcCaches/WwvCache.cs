using System;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcInterfaces.Spots;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Holds recent WWV reports in the "WWV" table, rejects repeats by DupeKey, saves them to the
/// database and keeps them in memory for the configured number of days.
/// </summary>
public sealed class WwvCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly string[] StoredColumns =
    {
        "Sfi", "A", "K", "Forecast", "Spotter", "SpotterNode", "Route", "Dts"
    };
    /// <summary>
    /// A filter that starts with a comparison ("&gt; 300", "= 200") compares the solar flux.
    /// </summary>
    private static readonly Regex LeadingComparison = new Regex(@"^\s*(<=|>=|<>|=|<|>)",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private readonly object _locker = new object();
    private readonly ArcServerCfg _arcServerCfg;

    internal DataSet DataSet { get; private set; }

    public WwvCache(ArcServerCfg arcServerCfg)
    {
        _arcServerCfg = arcServerCfg;
        DataSet = BuildDataSet();
        _log.Info("WWV Cache Loaded");
    }

    private static DataSet BuildDataSet()
    {
        var ds = new DataSet { Tables = { new DataTable("WWV") } };
        ds.Tables[0].Columns.Add(new DataColumn("Sfi", typeof(int)));
        ds.Tables[0].Columns.Add(new DataColumn("A", typeof(int)));
        ds.Tables[0].Columns.Add(new DataColumn("K", typeof(int)));
        ds.Tables[0].Columns.Add(new DataColumn("Forecast", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("Spotter", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("SpotterNode", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("Route", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("DupeKey", typeof(string)));
        ds.Tables[0].Columns.Add(new DataColumn("Dts", typeof(DateTime)));
        return ds;
    }

    public void Maintenance()
    {
        // Saving comes first; the purge removes only Unchanged rows.
        SaveToDb();
        lock (_locker)
        {
            var pt = new PrecisionTimer();
            pt.Start();
            PurgeOldSpots();
            pt.Stop();
            _log.Info(pt);
        }
    }

    internal void PurgeOldSpots()
    {
        try
        {
            var limit = DateTime.UtcNow.AddDays(-_arcServerCfg.Caches.Wwv.CacheDays);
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

    /// <summary>
    /// Returns true for a duplicate or a failure, false when the report was added.
    /// </summary>
    public bool AddSpot(WwvSpot wwv)
    {
        try
        {
            lock (_locker)
            {
                var dupeKey = (wwv.DupeKey ?? string.Empty).Replace("'", "''");
                if (dupeKey.Length > 0 && DataSet.Tables[0].Select("DupeKey = '" + dupeKey + "'").Length > 0)
                {
                    return true;
                }
                var row = DataSet.Tables[0].NewRow();
                row["Sfi"] = Number(wwv.Sfi);
                row["A"] = Number(wwv.A);
                row["K"] = Number(wwv.K);
                row["Forecast"] = wwv.Forecast;
                row["Spotter"] = wwv.Spotter;
                row["SpotterNode"] = wwv.SpotterNode;
                row["Route"] = wwv.Route;
                row["DupeKey"] = wwv.DupeKey;
                row["Dts"] = wwv.Dts;
                HistoryWriteRuntime.Admit(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "WWV", StoredColumns, _locker, row, true);
                return false;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
        return true;
    }

    private static object Number(string value)
    {
        int number;
        return int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
            ? (object)number : DBNull.Value;
    }

    public void SaveToDb()
    {
        lock (_locker)
        {
            try
            {
                var timer = new PrecisionTimer();
                timer.Start();
                var count = SqliteStore.InsertAddedRows(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "WWV", StoredColumns);
                timer.Stop();
                _log.Debug($"{timer}WWV cache: {count} rows saved to Db.");
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

    /// <summary>
    /// The newest report, or null when there is none.
    /// </summary>
    public DataRow GetLatestWwv()
    {
        var table = GetDataTable(string.Empty, 1);
        if (table == null || table.Rows.Count == 0) return null;
        var rows = table.Select(string.Empty, "Dts DESC");
        return rows.Length == 0 ? null : rows[0];
    }

    /// <summary>
    /// The newest nmbrDesired matching reports, oldest first: from memory when enough match there,
    /// otherwise pending rows are saved and the reports are read from the database. Memory holds
    /// days of reports, so the memory result is cut to the count as well. Returns null when the
    /// database read fails.
    /// </summary>
    public DataTable GetDataTable(string sql, int nmbrDesired)
    {
        DataRow[] rows;
        lock (_locker)
        {
            rows = DataSet.Tables[0].Select(sql, "Dts");
            if (rows.Length >= nmbrDesired)
            {
                var result = DataSet.Tables[0].Clone();
                for (int i = Math.Max(0, rows.Length - nmbrDesired); i < rows.Length; i++) result.ImportRow(rows[i]);
                return result;
            }
        }
        try
        {
            SaveToDb();
            var history = SqliteStore.ReadHistory(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "WWV", StoredColumns, sql, nmbrDesired, "Dts");
            var ordered = history.Clone();
            foreach (var row in history.Select(string.Empty, "Dts")) ordered.ImportRow(row);
            return ordered;
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
        return null;
    }

    /// <summary>
    /// As GetDataTable; a failure is logged with the requester's call when it is a valid call.
    /// </summary>
    public DataTable GetDataTableForUser(string sql, int nmbrDesired, string requesterCall)
    {
        try
        {
            return GetDataTable(sql, nmbrDesired);
        }
        catch (Exception ex)
        {
            _log.Error($"Unable to read WWV history: call={CallForLog(requesterCall)}", ex);
            return null;
        }
    }

    /// <summary>
    /// Turns the SHOW/WWV filter words into a filter expression. A leading comparison applies to
    /// the solar flux, so "&gt; 300" becomes "Sfi &gt; 300". Returns an empty string when the
    /// words cannot be formatted.
    /// </summary>
    public string FormatSqlFilterForUser(string sql, string requesterCall)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sql)) return string.Empty;
            if (LeadingComparison.IsMatch(sql)) sql = "Sfi " + sql.TrimStart();
            return UtilsSql.FormatSqlFilter(sql, SqlFilterType.Evaluation, true);
        }
        catch (Exception ex)
        {
            _log.Error($"Unable to format WWV filter: call={CallForLog(requesterCall)}; {ex.Message}");
        }
        return string.Empty;
    }

    private static string CallForLog(string call)
    {
        return call == null ? "(unknown)" : UtilsCallsign.IsValidCallOrTelnetUserCall(call) ? call : "(invalid)";
    }
}

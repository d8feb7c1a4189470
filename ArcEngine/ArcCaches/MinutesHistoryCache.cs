using System;
using System.Data;
using System.Globalization;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// The part LogCache and TalkCache share: rows kept in memory for the configured minutes, written
/// behind to the database table of the same name and read back from it.
/// </summary>
public abstract class MinutesHistoryCache
{
    private readonly ILog _log;
    private readonly string _tableName;
    private readonly string[] _storedColumns;
    protected readonly object _locker = new object();
    protected readonly ArcServerCfg _arcServerCfg;

    internal DataSet DataSet { get; private set; }

    protected abstract int CacheMinutes { get; }

    protected MinutesHistoryCache(ArcServerCfg arcServerCfg, string tableName, string[] storedColumns, ILog log)
    {
        _arcServerCfg = arcServerCfg;
        _tableName = tableName;
        _storedColumns = storedColumns;
        _log = log;
        DataSet = new DataSet { Tables = { new DataTable(tableName) } };
    }

    public void Maintenance()
    {
        // Saving comes first; the purge removes only Unchanged rows.
        SaveToDb();
        lock (_locker)
        {
            try
            {
                var limit = DateTime.UtcNow.AddMinutes(-CacheMinutes);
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
                var count = SqliteStore.InsertAddedRows(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], _tableName, _storedColumns);
                timer.Stop();
                _log.Debug($"{timer}{_tableName} cache: {count} rows saved to Db.");
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

    /// <summary>
    /// Matching rows, oldest first: from memory when at least nmbrDesired match, otherwise the
    /// newest nmbrDesired from the database. Returns null when the database read fails.
    /// </summary>
    protected DataRow[] GetRows(string sql, int nmbrDesired)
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
            var history = SqliteStore.ReadHistory(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], _tableName, _storedColumns, sql, nmbrDesired, "Dts");
            return history.Select(string.Empty, "Dts");
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
        return null;
    }
}

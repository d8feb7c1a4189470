using System;
using System.Data;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Holds recent talk messages in the "Talk" table for the configured minutes and reads older ones
/// from the database.
/// </summary>
public sealed class TalkCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly string[] StoredColumns =
    {
        "To", "Msg", "Spotter", "SpotterNode", "RelayTo", "RelayToCall", "Route", "DupeKey", "Dts"
    };
    private readonly object _locker = new object();
    private readonly ArcServerCfg _arcServerCfg;

    internal DataSet DataSet { get; private set; }

    public TalkCache(ArcServerCfg arcServerCfg)
    {
        _arcServerCfg = arcServerCfg;
        DataSet = new DataSet { Tables = { new DataTable("Talk") } };
        foreach (var name in new[] { "To", "Msg", "Spotter", "SpotterNode", "RelayTo", "RelayToCall", "Route", "DupeKey" })
        {
            DataSet.Tables[0].Columns.Add(new DataColumn(name, typeof(string)));
        }
        DataSet.Tables[0].Columns.Add(new DataColumn("Dts", typeof(DateTime)));
        _log.Info("Talk Cache Loaded");
    }

    public void Maintenance()
    {
        // Saving comes first; the purge removes only Unchanged rows.
        SaveToDb();
        lock (_locker)
        {
            try
            {
                var limit = DateTime.UtcNow.AddMinutes(-_arcServerCfg.Caches.Talk.CacheMinutes);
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
                var count = SqliteStore.InsertAddedRows(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Talk", StoredColumns);
                timer.Stop();
                _log.Debug($"{timer}Talk cache: {count} rows saved to Db.");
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
            var history = SqliteStore.ReadHistory(_arcServerCfg.Configuration.DbConnect, DataSet.Tables[0], "Talk", StoredColumns, sql, nmbrDesired, "Dts");
            return history.Select(string.Empty, "Dts");
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
        return null;
    }
}

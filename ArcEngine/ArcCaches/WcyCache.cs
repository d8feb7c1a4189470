/*
 * Holds WCY reports in a one-table DataSet keyed by ReportDts. The table is used to reject
 * repeated reports and to stage new ones for the SQLite store. When a connection string is set,
 * the constructor makes sure the schema exists and reloads reports from a recent window, so
 * duplicates are still caught after a restart. AddSpot hands new rows to HistoryWriteRuntime under
 * the gate lock. SaveToDb inserts rows still in the Added state, and GetDataTable flushes before
 * it reads history from the database.
 */
using System;
using System.Data;
using System.Linq;
using ArcInterfaces.Spots;
using Microsoft.Data.Sqlite;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;

namespace ArcEngine.ArcCaches;

public sealed class WcyCache
{
    internal DataSet DataSet { get; private set; }
    private readonly ArcServerCfg config;
    private readonly object gate = new();
    /// <summary>
    /// The column list passed to every store call; its names match the columns BuildDataSet
    /// creates.
    /// </summary>
    private static readonly string[] StoredColumns =
    {
        "ReportDts", "ReceivedDts", "Sfi", "A", "K", "ExpectedK", "R",
        "SolarActivity", "GeomagneticField", "Aurora", "Spotter", "SpotterNode", "Route"
    };

    private static readonly ILog Log =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public WcyCache(ArcServerCfg config)
    {
        this.config = config;
        DataSet = BuildDataSet();
        if (!string.IsNullOrWhiteSpace(config.Configuration.DbConnect))
        {
            WcySchema.Ensure(config.Configuration.DbConnect);
            RestoreDuplicateWindow();
        }
        Log.Info("WCY cache loaded");
    }

    private static DataSet BuildDataSet()
    {
        var ds = new DataSet();
        var table = ds.Tables.Add("Wcy");
        table.Columns.Add("ReportDts", typeof(DateTime));
        table.Columns.Add("ReceivedDts", typeof(DateTime));
        table.Columns.Add("Sfi", typeof(int));
        table.Columns.Add("A", typeof(int));
        table.Columns.Add("K", typeof(int));
        table.Columns.Add("ExpectedK", typeof(int));
        table.Columns.Add("R", typeof(int));
        table.Columns.Add("SolarActivity", typeof(string));
        table.Columns.Add("GeomagneticField", typeof(string));
        table.Columns.Add("Aurora", typeof(string));
        table.Columns.Add("Spotter", typeof(string));
        table.Columns.Add("SpotterNode", typeof(string));
        table.Columns.Add("Route", typeof(string));
        // The primary key lets AddSpot find an existing report by its ReportDts through Rows.Find.
        table.PrimaryKey = new[] { table.Columns["ReportDts"] };
        return ds;
    }

    private void RestoreDuplicateWindow()
    {
        try
        {
            using var conn = SqliteStore.Open(config.Configuration.DbConnect);
            using var cmd = new SqliteCommand(
                "SELECT ReportDts,ReceivedDts,Sfi,A,K,ExpectedK,R,SolarActivity,GeomagneticField,Aurora,Spotter,SpotterNode,Route FROM Wcy WHERE ARC_DATE(ReportDts) >= @start AND ARC_DATE(ReportDts) <= @end",
                conn);
            SqliteFilterFunctions.Configure(conn, DataSet.Tables[0]);
            var now = DateTime.UtcNow;
            // The window runs in ticks from twelve hours before now to twenty-five minutes after.
            // Example: at 12:00 UTC it covers 00:00 to 12:25.
            cmd.Parameters.AddWithValue("@start", now.AddHours(-12).Ticks);
            cmd.Parameters.AddWithValue("@end", now.AddMinutes(25).Ticks);
            var table = SqliteStore.ReadTable(cmd, DataSet.Tables[0], StoredColumns);
            DataSet.Tables.Clear();
            DataSet.Tables.Add(table);
            // Marking restored rows as unchanged stops SaveToDb, which writes only Added rows,
            // from inserting them again.
            DataSet.AcceptChanges();
        }
        catch (Exception ex)
        {
            // On failure the rows are cleared but the tables stay, so the cache starts empty and
            // still works.
            DataSet.Clear();
            Log.Warn("Unable to restore recent WCY reports: " + ex.Message);
        }
    }

    public bool AddSpot(WcySpot spot)
    {
        lock (gate)
        {
            // True means a duplicate: a report with the same ReportDts is already held.
            if (DataSet.Tables[0].Rows.Find(spot.ReportDts) != null)
            {
                return true;
            }

            var row = DataSet.Tables[0].NewRow();
            row["ReportDts"] = spot.ReportDts;
            row["ReceivedDts"] = spot.ReceivedDts;
            row["Sfi"] = spot.Sfi;
            row["A"] = spot.A;
            row["K"] = spot.K;
            row["ExpectedK"] = spot.ExpectedK;
            row["R"] = spot.R;
            row["SolarActivity"] = spot.SolarActivity;
            row["GeomagneticField"] = spot.GeomagneticField;
            row["Aurora"] = spot.Aurora;
            row["Spotter"] = spot.Spotter;
            row["SpotterNode"] = spot.SpotterNode;
            row["Route"] = spot.Route;
            // The gate is passed along with the row. Returning false means the report was new.
            HistoryWriteRuntime.Admit(config.Configuration.DbConnect, DataSet.Tables[0], "Wcy", StoredColumns, gate, row, true);
            return false;
        }
    }

    public void SaveToDb()
    {
        lock (gate)
        {
            // Nothing is written without a connection string, or when no row is in the Added
            // state.
            if (string.IsNullOrWhiteSpace(config.Configuration.DbConnect) ||
                !DataSet.HasChanges(DataRowState.Added))
            {
                return;
            }
            try
            {
                var count = SqliteStore.InsertAddedRows(config.Configuration.DbConnect, DataSet.Tables[0], "Wcy", StoredColumns);
                if (count > 0)
                {
                    Log.Debug($"WCY cache: {count} rows saved to Db.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to save WCY reports: " + ex.Message);
            }
        }
    }

    public void Maintenance()
    {
        SaveToDb();
    }

    public DataRow GetLatestWcy()
    {
        var table = GetDataTable(1);
        return table is { Rows.Count: > 0 } ? table.Rows[0] : null;
    }

    public DataTable GetDataTable(int end) { return GetDataTable(end, null); }

    public DataTable GetDataTable(int end, string requesterCall)
    {
        // Example: with MaxNmbrWcySpots at 20, an end of 0 becomes 1 and an end of 50 becomes 20.
        // A configured maximum below 1 counts as 1.
        var maximum = Math.Max(1, config.SpotProcessing.MaxNmbrWcySpots);
        end = Math.Max(1, Math.Min(maximum, end));
        try
        {
            // Pending rows are flushed first so that the read includes reports added since the
            // last save.
            SaveToDb();
            return SqliteStore.ReadHistory(
                config.Configuration.DbConnect,
                DataSet.Tables[0],
                "Wcy",
                StoredColumns,
                string.Empty,
                end,
                "ReportDts");
        }
        catch (Exception ex)
        {
            // The requester call is logged only when it passes the callsign check, and a
            // placeholder is logged otherwise. The method then returns null.
            var call = requesterCall == null ? "(unknown)" :
                UtilsCallsign.IsValidCallOrTelnetUserCall(requesterCall) ? requesterCall : "(invalid)";
            Log.Error($"Unable to read WCY history: call={call}", ex);
            return null;
        }
    }
}

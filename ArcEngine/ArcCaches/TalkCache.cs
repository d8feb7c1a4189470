using System;
using System.Data;
using System.Reflection;
using ArcEngine.ArcServerConfig;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Holds recent talk messages in the "Talk" table for the configured minutes and reads older ones
/// from the database.
/// </summary>
public sealed class TalkCache : MinutesHistoryCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly string[] StoredColumns =
    {
        "To", "Msg", "Spotter", "SpotterNode", "RelayTo", "RelayToCall", "Route", "DupeKey", "Dts"
    };

    protected override int CacheMinutes => _arcServerCfg.Caches.Talk.CacheMinutes;

    public TalkCache(ArcServerCfg arcServerCfg) : base(arcServerCfg, "Talk", StoredColumns, _log)
    {
        foreach (var name in new[] { "To", "Msg", "Spotter", "SpotterNode", "RelayTo", "RelayToCall", "Route", "DupeKey" })
        {
            DataSet.Tables[0].Columns.Add(new DataColumn(name, typeof(string)));
        }
        DataSet.Tables[0].Columns.Add(new DataColumn("Dts", typeof(DateTime)));
        _log.Info("Talk Cache Loaded");
    }

    /// <summary>
    /// Matching rows, oldest first: from memory when at least nmbrDesired match, otherwise the
    /// newest nmbrDesired from the database. Returns null when the database read fails.
    /// </summary>
    public DataRow[] GetDataRow(string sql, int nmbrDesired) => GetRows(sql, nmbrDesired);
}

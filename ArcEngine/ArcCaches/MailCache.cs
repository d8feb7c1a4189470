using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcCmds.User.Operating.Mail;
using ArcEngine.ArcDatabase.Sqlite;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Holds every stored letter of the "Mail" table in memory, numbered by MsgNum. Letters are
/// written to the database as they are sent and removed from it when deleted. Status is "User"
/// for a private letter and "All" for a bulletin.
/// </summary>
public sealed class MailCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly string[] StoredColumns =
    {
        "MsgNum", "To", "From", "ToNode", "FromNode", "ToHomeNode", "Subject", "Body", "Size", "Status",
        "PvtFlag", "RtnRcptFlag", "Dts"
    };
    private readonly object _locker = new object();
    private readonly ObjectManager _om = ObjectManager.Instance;
    private DataSet _ds;

    public MailCache()
    {
        _ds = new DataSet { Tables = { new DataTable("Mail") } };
        var table = _ds.Tables[0];
        table.Columns.Add(new DataColumn("MsgNum", typeof(int)));
        foreach (var name in new[] { "To", "From", "ToNode", "FromNode", "ToHomeNode", "Subject", "Body" })
        {
            table.Columns.Add(new DataColumn(name, typeof(string)));
        }
        table.Columns.Add(new DataColumn("Size", typeof(int)));
        table.Columns.Add(new DataColumn("Status", typeof(string)));
        table.Columns.Add(new DataColumn("PvtFlag", typeof(bool)));
        table.Columns.Add(new DataColumn("RtnRcptFlag", typeof(bool)));
        table.Columns.Add(new DataColumn("Dts", typeof(DateTime)));
        lock (_locker)
        {
            try
            {
                // Retention is counted in months, so the whole table is small enough to hold.
                var stored = SqliteStore.ReadHistory(_om.ArcServerCfg.Configuration.DbConnect, table, "Mail", StoredColumns,
                    string.Empty, int.MaxValue, "Dts");
                _ds.Tables.Clear();
                _ds.Tables.Add(stored);
                _log.Info("Mail Cache " + stored.Rows.Count + " letters loaded");
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

    /// <summary>
    /// Numbers the letter one above the highest stored number and saves it at once.
    /// </summary>
    public void AddLetter(Letter letter)
    {
        lock (_locker)
        {
            try
            {
                var table = _ds.Tables[0];
                var highest = table.Compute("MAX(MsgNum)", string.Empty);
                var row = table.NewRow();
                row["MsgNum"] = highest == DBNull.Value ? 1 : Convert.ToInt32(highest, CultureInfo.InvariantCulture) + 1;
                row["To"] = letter.To ?? string.Empty;
                row["From"] = letter.From ?? string.Empty;
                row["FromNode"] = _om.ThisNode == null ? string.Empty : _om.ThisNode.Call;
                row["Subject"] = letter.Subject ?? string.Empty;
                row["Body"] = letter.Body ?? string.Empty;
                row["Size"] = (letter.Body ?? string.Empty).Length;
                row["Status"] = letter.PvtFlag ? "User" : "All";
                row["PvtFlag"] = letter.PvtFlag;
                row["RtnRcptFlag"] = letter.RtnRcptFlag;
                row["Dts"] = DateTime.UtcNow;
                table.Rows.Add(row);
                SqliteStore.InsertAddedRows(_om.ArcServerCfg.Configuration.DbConnect, table, "Mail", StoredColumns);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

    /// <summary>
    /// Deletes the letter with this number from the database and memory; false when the number is
    /// not a stored letter or the delete fails.
    /// </summary>
    public bool DeleteLetter(string msgNum)
    {
        int number;
        if (!int.TryParse(msgNum, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
        {
            return false;
        }
        lock (_locker)
        {
            try
            {
                var rows = _ds.Tables[0].Select("MsgNum = " + number.ToString(CultureInfo.InvariantCulture));
                if (rows.Length == 0)
                {
                    return false;
                }
                using (var db = SqliteStore.Open(_om.ArcServerCfg.Configuration.DbConnect))
                using (var command = db.CreateCommand())
                {
                    command.CommandText = "DELETE FROM [Mail] WHERE [MsgNum]=@num";
                    command.Parameters.AddWithValue("@num", number);
                    command.ExecuteNonQuery();
                }
                foreach (var row in rows)
                {
                    _ds.Tables[0].Rows.Remove(row);
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        return false;
    }

    /// <summary>
    /// Letters matching the filter, in number order. A malformed filter throws to the caller.
    /// </summary>
    public DataRow[] GetDataRows(string sql)
    {
        lock (_locker)
        {
            // Copies, so a letter deleted meanwhile cannot detach a row the caller is reading.
            var copy = _ds.Tables[0].Clone();
            foreach (var row in _ds.Tables[0].Select(sql, "MsgNum")) copy.ImportRow(row);
            return copy.Select();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcObjs;
using ArcEngine.ArcObjs.ArcUtils;
using log4net;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase.Sqlite {
    public static class SqliteDatabasePreparation {
        public static void PrepareHistory(string connectionString) {
            using (SqliteConnection c = SqliteStore.Open(connectionString)) {
                // With allowUnmarked true, a fresh file whose application_id and user_version are
                // both 0 passes, while a file already marked as local throws.
                SqliteSchema.RequireRole(c, true, true);
                DxContractSchema.EnsureForWrite(c);
                using (SqliteTransaction tx = c.BeginTransaction()) {
                    Dictionary<string, SqliteSchema.Column> talk = SqliteSchema.Columns(c, "Talk", tx);
                    // At least one relay column must exist; the loop then adds whichever is absent
                    // and fills it from the other, so both hold the same values.
                    if (!talk.ContainsKey("RelayTo") && !talk.ContainsKey("RelayToCall")) throw new InvalidOperationException("Talk relay destination is missing.");
                    foreach (string name in new string[] { "RelayTo", "RelayToCall" })
                    {
                        if (!talk.ContainsKey(name)) {
                            SqliteSchema.AddNullable(c, tx, "Talk", name, "TEXT");
                            // For example, if only RelayToCall exists, RelayTo is added and set to
                            // RelayToCall on every row.
                            SqliteSchema.Execute(c, tx, "UPDATE Talk SET " + SqliteSchema.Quote(name) + "=" + SqliteSchema.Quote(name == "RelayTo" ? "RelayToCall" : "RelayTo"));
                        }
                    }
                    // AddNullable does nothing if DupeKey already exists as TEXT, and throws if it
                    // exists with another type.
                    SqliteSchema.AddNullable(c, tx, "Talk", "DupeKey", "TEXT");
                    using (Stream resource = typeof(SqliteDatabasePreparation).Assembly.GetManifestResourceStream("ArcEngine.DefaultDatabase.FreshMainDatabase.sql")) {
                        if (resource == null) throw new InvalidOperationException("History contract resource missing.");
                        string sql; using (StreamReader r = new StreamReader(resource)) sql = r.ReadToEnd();
                        // Each of these seven names must be declared exactly once: Remove
                        // returning false rejects an unlisted or repeated table, and the count
                        // check after the loop rejects any that never appeared.
                        HashSet<string> remaining = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Ann", "Dx", "Log", "Mail", "Talk", "WWV", "Wx" };
                        foreach (System.Text.RegularExpressions.Match table in System.Text.RegularExpressions.Regex.Matches(sql, @"CREATE TABLE \[(\w+)\]\s*\((.*?)\);", System.Text.RegularExpressions.RegexOptions.Singleline)) {
                            string name = table.Groups[1].Value;
                            if (!remaining.Remove(name)) throw new InvalidOperationException("Unexpected/duplicate history contract table.");
                            Dictionary<string, SqliteSchema.Column> columns = SqliteSchema.Columns(c, name, tx);
                            // Only definitions written as [Name] TEXT|INTEGER|REAL NULL are
                            // checked; other columns in the script are not compared.
                            System.Text.RegularExpressions.MatchCollection defs = System.Text.RegularExpressions.Regex.Matches(table.Groups[2].Value, @"\[(\w+)\]\s+(TEXT|INTEGER|REAL)\s+NULL", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (defs.Count == 0) throw new InvalidOperationException("History contract fields missing.");
                            foreach (System.Text.RegularExpressions.Match d in defs) SqliteSchema.Require(columns, name, d.Groups[1].Value, d.Groups[2].Value);
                            SqliteRetention.RequireRowIdentity(c, name, tx);
                            SqliteStore.EnsureHistoryIndexInTransaction(c, name, "Dts", tx);
                        }
                        if (remaining.Count != 0) throw new InvalidOperationException("History contract tables missing.");
                    }
                    // Nothing is committed until every check passes; an exception disposes the
                    // transaction uncommitted, dropping the added columns and copied values.
                    tx.Commit();
                }
            }
            // These steps open their own connections after the commit; the history marker is
            // written only after all of them succeed.
            WcySchema.Ensure(connectionString);
            UserIdentityStorageSchema.Ensure(connectionString);
            using (SqliteConnection c = SqliteStore.Open(connectionString))
            using (SqliteTransaction tx = c.BeginTransaction()) { SqliteSchema.Mark(c, true, tx); tx.Commit(); }
        }

        public static void PrepareLocal(string connectionString) {
            // The role check runs before UserProfileSchema, and the local marker is written only
            // after it succeeds.
            using (SqliteConnection c = SqliteStore.Open(connectionString)) SqliteSchema.RequireRole(c, false, true);
            UserProfileSchema.Ensure(connectionString);
            using (SqliteConnection c = SqliteStore.Open(connectionString))
            using (SqliteTransaction tx = c.BeginTransaction()) { SqliteSchema.Mark(c, false, tx); tx.Commit(); }
        }

        public static void Verify(string connectionString, bool history) {
            // integrity_check must return exactly one row reading "ok"; no row, any other text, or
            // a second row each throw.
            using (SqliteConnection c = SqliteStore.OpenReadOnly(connectionString)) { SqliteSchema.RequireRole(c, history, false); SqliteIdentityContract.Validate(c, null); if (history) SqliteIdentityContract.RequireWcy(c, null); string result; using (SqliteCommand cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA integrity_check"; using (SqliteDataReader r = cmd.ExecuteReader()) { if (!r.Read()) throw new InvalidDataException("Database integrity verification failed."); result = r.GetString(0); if (result != "ok" || r.Read()) throw new InvalidDataException("Database integrity verification failed."); } } }
            // This uses a normal rather than read-only connection, after the read-only checks
            // above have passed.
            using (SqliteConnection c = SqliteStore.Open(connectionString)) SqliteStore.RequireCheckpoint(c);
        }
    }

    internal static class SqliteSchema {
        internal const int ApplicationId = 0x41524336; // 'ARC6'
        /// <summary>
        /// HistoryVersion and LocalVersion are stored in user_version and are the only values
        /// RequireRole accepts for their roles.
        /// </summary>
        internal const int HistoryVersion = 257;
        internal const int LocalVersion = 258;
        internal sealed class Column { internal string Name; internal string Type; internal bool NotNull; internal int PrimaryKey; }
        /// <summary>
        /// Reads table_info columns 1, 2, 3 and 5; the dictionary ignores case, so lookups match
        /// names whatever their letter case.
        /// </summary>
        internal static Dictionary<string, Column> Columns(SqliteConnection connection, string table, SqliteTransaction transaction = null) {
            Dictionary<string, Column> result = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand cmd = Command(connection, transaction, "PRAGMA table_info(" + Quote(table) + ")"))
            using (SqliteDataReader r = cmd.ExecuteReader()) while (r.Read()) { string name = r.GetString(1); result.Add(name, new Column { Name = name, Type = r.GetString(2), NotNull = r.GetInt32(3) != 0, PrimaryKey = r.GetInt32(5) }); }
            return result;
        }
        /// <summary>
        /// Only presence and declared type text are compared, case-insensitively; NotNull and
        /// PrimaryKey are not checked.
        /// </summary>
        internal static void Require(Dictionary<string, Column> columns, string table, string name, string type) {
            Column c; if (!columns.TryGetValue(name, out c) || !string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Missing/incompatible database column: " + table + "." + name);
        }
        internal static void AddNullable(SqliteConnection connection, SqliteTransaction transaction, string table, string name, string type) {
            // The type is concatenated into the ALTER statement, so only these three affinities
            // are accepted.
            if (type != "TEXT" && type != "INTEGER" && type != "REAL") throw new ArgumentException("Unsupported schema affinity.");
            Dictionary<string, Column> columns = Columns(connection, table, transaction);
            if (columns.ContainsKey(name)) { Require(columns, table, name, type); return; }
            Execute(connection, transaction, "ALTER TABLE " + Quote(table) + " ADD COLUMN " + Quote(name) + " " + type + " NULL");
        }
        internal static SqliteCommand Command(SqliteConnection connection, SqliteTransaction transaction, string sql) {
            SqliteCommand c = connection.CreateCommand(); c.Transaction = transaction; c.CommandText = sql; return c;
        }
        internal static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql) {
            using (SqliteCommand c = Command(connection, transaction, sql)) c.ExecuteNonQuery();
        }
        /// <summary>
        /// Wraps the name in double quotes and doubles embedded ones, so a"b becomes "a""b"; blank
        /// names throw.
        /// </summary>
        internal static string Quote(string name) { if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Identifier required."); return "\"" + name.Replace("\"", "\"\"") + "\""; }
        internal static void RequireRole(SqliteConnection connection, bool history, bool allowUnmarked) {
            int app, version;
            using (SqliteCommand c = Command(connection, null, "PRAGMA application_id")) app = Convert.ToInt32(c.ExecuteScalar());
            using (SqliteCommand c = Command(connection, null, "PRAGMA user_version")) version = Convert.ToInt32(c.ExecuteScalar());
            if (allowUnmarked && app == 0 && version == 0) return;
            // For example, history true with user_version 258 throws, as does any nonzero mismatch
            // even when allowUnmarked is true.
            if (app != ApplicationId || version != (history ? HistoryVersion : LocalVersion)) throw new InvalidOperationException("Database format/role does not match this instance.");
        }
        internal static void Mark(SqliteConnection connection, bool history, SqliteTransaction transaction = null) {
            Execute(connection, transaction, "PRAGMA application_id=" + ApplicationId.ToString());
            Execute(connection, transaction, "PRAGMA user_version=" + (history ? HistoryVersion : LocalVersion).ToString());
        }
    }

}

/*
 * Creates missing SQLite database files for history and user data, and trims old rows from history
 * tables. FreshDatabaseCreation resolves each connection string's Data Source to a local .sqlite
 * path and refuses linked directories, linked files and leftover .sdf files. It builds the schema
 * in a private staging directory beside the destination, confirms that no table holds rows, and
 * then moves the file into place; a file that already exists is verified instead of rebuilt. Each
 * maintenance class opens the configured connection, deletes rows older than a configured age
 * through SqliteRetention.DeleteBefore, and logs the elapsed time. DxMaintenance also caps the Dx
 * row count through DxRetention, which deletes the oldest rows in transactions of at most 1000.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcObjs.Ui;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using Microsoft.Data.Sqlite;
using log4net;

namespace ArcEngine.ArcDatabase
{
    public static class FreshDatabaseCreation
    {
        /// <summary>
        /// Both paths are resolved and compared case-insensitively, and both are preflighted,
        /// before either file is created, so a bad user path fails before any history file appears.
        /// Returns how many files were newly published, from 0 to 2; for example, an existing
        /// history file plus a new user file gives 1.
        /// </summary>
        public static int EnsureMissing(string historyConnection, string localConnection, string relativeRoot)
        {
            string history = Destination(historyConnection, relativeRoot), local = Destination(localConnection, relativeRoot);
            if (string.Equals(history, local, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("History and user databases must be distinct.");
            Preflight(history); Preflight(local);
            int created = Ensure(historyConnection, relativeRoot, true, null) ? 1 : 0;
            if (Ensure(localConnection, relativeRoot, false, null)) created++;
            return created;
        }
        /// <summary>
        /// Returns true only when a new user database was published, and false when an existing
        /// file passed verification.
        /// </summary>
        public static bool EnsureLocal(string connectionString, string relativeRoot)
        {
            return Ensure(connectionString, relativeRoot, false, null);
        }
        /// <summary>
        /// The history flag selects the history script or the user table, and it selects which
        /// verification applies. A non-null beforePublish receives the final destination path after
        /// the staged file is verified and before the move.
        /// </summary>
        internal static bool Ensure(string connectionString, string relativeRoot, bool history, Action<string> beforePublish)
        {
            string destination = Destination(connectionString, relativeRoot);
            Preflight(destination);
            // An existing file is passed to verification and left as it is; false tells callers
            // that nothing was created.
            if (File.Exists(destination))
            {
                SqliteDatabasePreparation.Verify(new SqliteConnectionStringBuilder { DataSource = destination }.ToString(), history);
                return false;
            }
            // Staging is a dot-prefixed, GUID-named directory in the destination's own parent, so
            // the final move is a rename within one directory tree. The root ends with a separator
            // so that the prefix test cannot match a sibling folder whose name merely starts with
            // the parent's name.
            string parent = Path.GetDirectoryName(destination), staging = Path.GetFullPath(Path.Combine(parent, ".arc6-database-" + Guid.NewGuid().ToString("N"))), root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Refusing a staging path outside the parent, or one that already exists, ensures the
            // cleanup in finally only deletes a directory that this call created.
            if (!staging.StartsWith(root, StringComparison.OrdinalIgnoreCase) || Directory.Exists(staging)) throw new IOException("Cannot reserve owned database staging.");
            Directory.CreateDirectory(staging);
            try
            {
                string file = Path.Combine(staging, Path.GetFileName(destination));
                SqliteStore.InitializeProvider();
                using (SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 5 }.ToString()))
                {
                    connection.Open();
                    // SQLite honours an auto_vacuum change only before the first table is created,
                    // so it is set on the empty file before any schema script runs.
                    using (SqliteCommand command = connection.CreateCommand()) { command.CommandText = "PRAGMA auto_vacuum=INCREMENTAL"; command.ExecuteNonQuery(); }
                }
                // Pooling is off so that no pooled handle keeps the staged file open during the
                // move and the directory delete.
                string stageSource = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
                if (history) CreateHistory(stageSource); else CreateLocal(stageSource);
                // Schema creation must leave every user table empty; rows here would mean the
                // script inserted data.
                VerifyEmpty(stageSource);
                SqliteDatabasePreparation.Verify(stageSource, history);
                if (beforePublish != null) beforePublish(destination);
                // Preflight runs again because the callback and the schema build took time, and
                // the destination may have changed since the first check.
                Preflight(destination);
                // File.Move fails if the destination exists. If another writer published the file
                // in the meantime, that file is verified and treated as pre-existing (false); any
                // other IO error propagates.
                try { File.Move(file, destination); }
                catch (IOException) { if (File.Exists(destination)) { SqliteDatabasePreparation.Verify(new SqliteConnectionStringBuilder { DataSource = destination }.ToString(), history); return false; } throw; }
                return true;
            }
            finally
            {
                // Cleanup runs after success and after failure, so the staging directory never
                // outlives the call.
                if (Directory.Exists(staging))
                {
                    // Before the recursive delete, the staging path must still sit under the
                    // parent and neither it nor any entry inside it may be a reparse point, so the
                    // delete only touches plain entries in the staging tree.
                    if (!Path.GetFullPath(staging).StartsWith(root, StringComparison.OrdinalIgnoreCase) || (new DirectoryInfo(staging).Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Owned staging path changed; cleanup refused.");
                    foreach (FileSystemInfo item in new DirectoryInfo(staging).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                        if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked staging content; cleanup refused.");
                    Directory.Delete(staging, true);
                }
            }
        }
        /// <summary>
        /// Reads "Data Source" with the generic builder. It rejects blank values, paths starting
        /// with two backslashes and any value containing a pipe. A relative value is combined with
        /// relativeRoot: for example, "data/user.sqlite" under root "/srv/arc" gives
        /// "/srv/arc/data/user.sqlite". The extension must be .sqlite in any letter case.
        /// </summary>
        static string Destination(string connectionString, string relativeRoot)
        {
            object value;
            if (!new DbConnectionStringBuilder { ConnectionString = connectionString }.TryGetValue("Data Source", out value)) throw new InvalidDataException("Database Data Source required.");
            string source = Convert.ToString(value);
            if (string.IsNullOrWhiteSpace(source) || source.StartsWith("\\\\", StringComparison.Ordinal) || source.Contains("|")) throw new InvalidDataException("Local database file required.");
            string destination = Path.GetFullPath(Path.IsPathRooted(source) ? source : Path.Combine(relativeRoot, source));
            if (!string.Equals(Path.GetExtension(destination), ".sqlite", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SQLite .sqlite database file required.");
            return destination;
        }
        /// <summary>
        /// The parent directory must already exist because it is never created here. Every ancestor
        /// up to the drive root is checked for reparse points.
        /// </summary>
        static void Preflight(string destination)
        {
            if (Directory.Exists(destination)) throw new IOException("Database destination is a directory.");
            string parent = Path.GetDirectoryName(destination);
            if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("Database parent directory missing.");
            for (DirectoryInfo directory = new DirectoryInfo(parent); directory != null; directory = directory.Parent) if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Redirected database directory refused.");
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked database file refused.");
            // A missing .sqlite file beside a .sdf file of the same base name is refused, so the
            // older file is not shadowed by a new empty database.
            if (!File.Exists(destination) && File.Exists(Path.ChangeExtension(destination, ".sdf"))) throw new InvalidOperationException("Legacy database requires installer migration; an empty replacement will not be created.");
        }
        /// <summary>
        /// Reads the embedded script and skips lines that begin with "--" at column zero. A line
        /// that is only GO after trimming ends a batch. All batches run in one transaction, so a
        /// failing batch leaves no partial schema committed. PrepareHistory then runs on the
        /// committed schema.
        /// </summary>
        static void CreateHistory(string connectionString)
        {
            using (Stream stream = typeof(FreshDatabaseCreation).Assembly.GetManifestResourceStream("ArcEngine.DefaultDatabase.FreshMainDatabase.sql"))
            {
                if (stream == null) throw new InvalidOperationException("History schema resource missing.");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    using (SqliteConnection db = SqliteStore.Open(connectionString))
                    using (SqliteTransaction tx = db.BeginTransaction())
                    {
                        StringBuilder script = new StringBuilder(); string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.StartsWith("--", StringComparison.Ordinal)) continue;
                            if (line.Trim() == "GO") { Execute(db, tx, script.ToString()); script.Clear(); }
                            else script.AppendLine(line);
                        }
                        // Text after the last GO still runs as the final batch; because Execute
                        // ignores blank batches, a trailing GO adds nothing.
                        Execute(db, tx, script.ToString()); tx.Commit();
                    }
                }
            }
            SqliteDatabasePreparation.PrepareHistory(connectionString);
        }
        /// <summary>
        /// The user database is one User table whose Call column compares case-insensitively
        /// through NOCASE. PrepareLocal then runs on it.
        /// </summary>
        static void CreateLocal(string connectionString)
        {
            using (SqliteConnection db = SqliteStore.Open(connectionString))
                Execute(db, null, "CREATE TABLE [User] (Call TEXT COLLATE NOCASE NULL,Configuration TEXT NULL,Dts TEXT NULL)");
            SqliteDatabasePreparation.PrepareLocal(connectionString);
        }
        /// <summary>
        /// A null transaction is allowed; CreateLocal runs its single statement without one.
        /// </summary>
        static void Execute(SqliteConnection db, SqliteTransaction tx, string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return;
            using (SqliteCommand command = SqliteSchema.Command(db, tx, sql)) command.ExecuteNonQuery();
        }
        static void VerifyEmpty(string connectionString)
        {
            using (SqliteConnection db = SqliteStore.Open(connectionString))
            {
                var names = new List<string>();
                // Table names are gathered and the reader closed before the count queries run.
                // Internal sqlite_ tables are excluded.
                using (SqliteCommand c = db.CreateCommand()) { c.CommandText = "SELECT name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%'"; using (SqliteDataReader r = c.ExecuteReader()) while (r.Read()) names.Add(r.GetString(0)); }
                // Each name is quoted before it is placed in the query text, and any table with a
                // nonzero count aborts the publish.
                foreach (string name in names) using (SqliteCommand c = db.CreateCommand()) { c.CommandText = "SELECT COUNT(*) FROM " + SqliteSchema.Quote(name); if (Convert.ToInt64(c.ExecuteScalar()) != 0) throw new InvalidDataException("Fresh database contains unexpected rows."); }
            }
        }
    }
    public sealed class AnnMaintenance
    {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The cutoff is the current UTC time minus DbDaysToKeep days, compared against the Dts
        /// column. Failures are logged as warnings and not rethrown, so the caller carries on.
        /// </summary>
        internal static void Purge(ArcServerCfg arcServerCfg)
        {
            try
            {
                using (SqliteConnection db = SqliteStore.Open(arcServerCfg.Configuration.DbConnect))
                {
                    var timer = new PrecisionTimer();
                    timer.Start();
                    SqliteRetention.DeleteBefore(db, "Ann", DateTime.UtcNow.AddDays(-arcServerCfg.Caches.Ann.DbDaysToKeep), "Dts");
                    timer.Stop();
                    _log.Info(timer + "Announce database trimmed to " + arcServerCfg.Caches.Ann.DbDaysToKeep + " days(s)");
                }
            }
            catch (Exception e) { _log.Warn("Purge exception - " + e.Message); }
        }
    }
    public sealed class DxMaintenance
    {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Deletes old rows from the database DX table to prevent it from getting too large
        ///
        /// </summary>
        public static void Purge(ArcServerCfg arcServerCfg)
        {
            // The age purge runs first and the row cap second. If the age purge throws, the
            // exception is only logged and the health result is left unset. If the row cap returns
            // false, the result records that only the age purge succeeded.
            using (HealthEvents.Scope _health = HealthEvents.Begin("DX purge")) {
            try
            {
                using (SqliteConnection db = SqliteStore.Open(arcServerCfg.Configuration.DbConnect))
                {
                    var timer = new PrecisionTimer();
                    timer.Start();
                    // For example, with DbDaysToKeep of 7 the cutoff passed is seven days before
                    // the current UTC time.
                    SqliteRetention.DeleteBefore(db, "Dx", DateTime.UtcNow.AddDays(-arcServerCfg.Caches.Dx.DbDaysToKeep), "Dts");
                    timer.Stop();
                    _log.Info(timer + "Dx database trimmed to " + arcServerCfg.Caches.Dx.DbDaysToKeep + " days(s)");
                }
                _health.Result = PurgeDxMaxRecords(arcServerCfg) ? "Succeeded" : "Age purge succeeded; row limit failed";
            }
            catch (Exception e) {
                _log.Warn("Purge exception - " + e.Message);
            }
            } // end HealthEvents.Scope
        }
        /// <summary>
        /// Returns false instead of throwing, so DxMaintenance.Purge can report a partial success;
        /// a failure is logged as an error and recorded as "Failed".
        /// </summary>
        internal static bool PurgeDxMaxRecords(ArcServerCfg arcServerCfg)
        {
            using (HealthEvents.Scope _health = HealthEvents.Begin("DX retention check")) {
            try
            {
                // Elapsed time includes opening the connection, and it is logged only when rows
                // were removed.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                using (SqliteConnection db = SqliteStore.Open(arcServerCfg.Configuration.DbConnect))
                {
                    int deleted = DxRetention.TrimToMaximum(db, arcServerCfg.Caches.Dx.DbMaxSpots);
                    _health.Result = "Succeeded; oldest rows removed=" + deleted;
                    if (deleted > 0) _log.Info("DX retention removed " + deleted + " oldest rows; maximum="
                        + arcServerCfg.Caches.Dx.DbMaxSpots + "; elapsed_ms=" + stopwatch.ElapsedMilliseconds);
                }
                return true;
            }
            catch (Exception e)
            {
                _health.Result = "Failed";
                _log.Error("DX row retention failed: " + e.Message);
                return false;
            }
            } // end HealthEvents.Scope
        }
    }
    public static class DxRetention
    {
        /// <summary>
        /// Requires a positive maximum, confirms the row identity and ensures the Dts index once,
        /// then commits batches of up to 1000 until a batch removes nothing. Each batch is its own
        /// transaction, with a 10 ms pause between batches. For example, 2500 rows with a maximum
        /// of 1000 gives batches of 1000, 500 and 0, and the call returns 1500. The checked sum
        /// throws on overflow.
        /// </summary>
        public static int TrimToMaximum(SqliteConnection connection, int maximum)
        {
            if (maximum < 1) throw new ArgumentOutOfRangeException("maximum", "DX maximum must be positive; no rows were deleted.");
            SqliteRetention.RequireRowIdentity(connection, "Dx", null);
            SqliteStore.EnsureHistoryIndex(connection, "Dx", "Dts");
            int deleted = 0;
            for (;;) { int chunk = TrimBatch(connection, maximum, 1000); deleted = checked(deleted + chunk); if (chunk == 0) return deleted; Thread.Sleep(10); }
        }
        /// <summary>
        /// One transaction counts the rows and deletes at most batchSize of the excess, so each
        /// call is bounded by batchSize, which must be between 1 and 1000.
        /// </summary>
        public static int TrimBatch(SqliteConnection connection, int maximum, int batchSize)
        {
            if (maximum < 1) throw new ArgumentOutOfRangeException("maximum");
            if (batchSize < 1 || batchSize > 1000) throw new ArgumentOutOfRangeException("batchSize");
            SqliteRetention.RequireRowIdentity(connection, "Dx", null);
            using (SqliteTransaction tx = connection.BeginTransaction())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COUNT(*) FROM Dx";
                long total = Convert.ToInt64(command.ExecuteScalar());
                // With 1200 rows, a maximum of 1000 and a batch of 1000, the excess is min(1000,
                // 200) = 200. The int cast is safe because the value never exceeds batchSize.
                int excess = (int)Math.Min(batchSize, Math.Max(0L, total - maximum)), deleted = 0;
                if (excess != 0)
                {
                    // The oldest rows by ARC_DATE(Dts) go first, and rowid breaks ties so that the
                    // selection is deterministic.
                    command.CommandText = "DELETE FROM Dx WHERE rowid IN (SELECT rowid FROM Dx ORDER BY ARC_DATE(Dts),rowid LIMIT @excess)";
                    command.Parameters.AddWithValue("@excess", excess);
                    deleted = command.ExecuteNonQuery();
                    // A count mismatch throws before Commit, so disposing the uncommitted
                    // transaction rolls the delete back.
                    if (deleted != excess) throw new InvalidOperationException("DX retention did not remove its exact bounded excess.");
                }
                tx.Commit(); return deleted;
            }
        }
    }
    public sealed class LogMaintenance
    {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Trims Log rows older than DbDaysToKeep days by Dts; errors become warnings.
        /// </summary>
        internal static void Purge(ArcServerCfg arcServerCfg)
        {
            try
            {
                using (SqliteConnection db = SqliteStore.Open(arcServerCfg.Configuration.DbConnect))
                {
                    var timer = new PrecisionTimer();
                    timer.Start();
                    SqliteRetention.DeleteBefore(db, "Log", DateTime.UtcNow.AddDays(-arcServerCfg.Caches.Log.DbDaysToKeep), "Dts");
                    timer.Stop();
                    _log.Info(timer + "Log database trimmed to " + arcServerCfg.Caches.Log.DbDaysToKeep + " days(s)");
                }
            }
            catch (Exception e) { _log.Warn("Purge exception - " + e.Message); }
        }
    }
    public sealed class MailMaintenance
    {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Unlike the other purges, Mail keeps whole calendar months: the cutoff is UtcNow minus
        /// DbMonths months.
        /// </summary>
        internal static void Purge(ArcServerCfg arcServerCfg)
        {
            try
            {
                using (SqliteConnection db = SqliteStore.Open(arcServerCfg.Configuration.DbConnect))
                {
                    var timer = new PrecisionTimer();
                    timer.Start();
                    SqliteRetention.DeleteBefore(db, "Mail", DateTime.UtcNow.AddMonths(-arcServerCfg.Caches.Mail.DbMonths), "Dts");
                    timer.Stop();
                    _log.Info(timer + "Mail database trimmed to " + arcServerCfg.Caches.Mail.DbMonths + " months(s)");
                }
            }
            catch (Exception e) { _log.Warn("Purge exception - " + e.Message); }
        }
    }
    public sealed class TalkMaintenance
    {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Trims Talk rows older than DbDaysToKeep days by Dts; errors are logged as warnings and
        /// swallowed.
        /// </summary>
        internal static void Purge(ArcServerCfg arcServerCfg)
        {
            try
            {
                using (SqliteConnection db = SqliteStore.Open(arcServerCfg.Configuration.DbConnect))
                {
                    var timer = new PrecisionTimer();
                    timer.Start();
                    SqliteRetention.DeleteBefore(db, "Talk", DateTime.UtcNow.AddDays(-arcServerCfg.Caches.Talk.DbDaysToKeep), "Dts");
                    timer.Stop();
                    _log.Info(timer + "Talk database trimmed to " + arcServerCfg.Caches.Talk.DbDaysToKeep + " days(s)");
                }
            }
            catch (Exception e) { _log.Warn("Purge exception - " + e.Message); }
        }
    }
}

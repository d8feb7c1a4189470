/*
 * Runs SQLite upkeep for a connection string: a bounded space reclaim, an integrity check that
 * only reports, and creation of the local database under the database root. The first two catch
 * every exception and log only its type name, so callers carry on after a failure.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using ArcEngine.ArcDatabase.Sqlite;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcObjs.ArcUtils
{
    public static class UtilsDatabase
    {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void Compact(string connectString)
        {
            try
            {
                using (var connection = SqliteStore.Open(connectString))
                using (var command = connection.CreateCommand())
                {
                    // PASSIVE copies what it can from the write-ahead log without waiting on
                    // readers or writers; incremental_vacuum then frees at most 256 free pages,
                    // and only takes effect when the database uses incremental auto-vacuum.
                    command.CommandText = "PRAGMA wal_checkpoint(PASSIVE)";
                    command.ExecuteNonQuery();
                    command.CommandText = "PRAGMA incremental_vacuum(256)";
                    command.ExecuteNonQuery();
                }
                _log.Info("Bounded database space maintenance completed.");
            }
            catch (Exception e) { _log.Warn("Database space maintenance deferred: " + e.GetType().Name); }
        }

        public static void VerifyAndRepair(string connectString)
        {
            try
            {
                using (var connection = SqliteStore.Open(connectString))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA quick_check";
                    // A healthy database yields exactly one row reading ok; no rows, any other
                    // text, or a second row all count as failure.
                    using (var result = command.ExecuteReader())
                        if (!result.Read() || result.GetString(0) != "ok" || result.Read())
                            throw new InvalidDataException("Database integrity check failed.");
                }
                _log.Info("Database integrity check passed.");
            }
            catch (Exception e)
            {
                _log.Warn("Database verification failed; no automatic repair attempted. "
                    + "Recovery archive review is required. " + e.GetType().Name);
            }
        }

        public static void IfNotExistsCreateLocalDb()
        {
            string path = Path.Combine(ServerDataRuntime.DatabaseRoot, "ArClusterLocalDb.sqlite");
            // The builder quotes the path as the connection string syntax needs; the instance root
            // is passed to EnsureLocal alongside it.
            ArcEngine.ArcDatabase.FreshDatabaseCreation.EnsureLocal(
                new DbConnectionStringBuilder { ["Data Source"] = path }.ConnectionString,
                ServerDataRuntime.Paths.InstanceRoot);
        }
    }
}

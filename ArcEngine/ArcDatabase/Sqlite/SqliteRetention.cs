/*
 * Removes rows older than a cutoff from history tables in small committed batches, oldest first.
 * Rows are addressed by SQLite rowid, so every delete first checks that the table exposes rowid
 * and that no column shadows it. DeleteBefore repeats batches of 1000 with a short pause between
 * them until a batch deletes nothing.
 */
using System;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase.Sqlite
{
    internal static class SqliteRetention
    {
        internal static void RequireRowIdentity(SqliteConnection connection, string table, SqliteTransaction transaction = null)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // A column named rowid, _rowid_ or oid, in any letter case, would replace the
                // built-in row identity in the delete statement.
                command.CommandText = "SELECT name FROM pragma_table_info(@table) WHERE lower(name) IN ('rowid','_rowid_','oid')";
                command.Parameters.AddWithValue("@table", table);
                if (command.ExecuteScalar() != null)
                    throw new InvalidOperationException("History table shadows SQLite row identity: " + table);
                command.Parameters.Clear();
                // Selecting no rows still makes SQLite check that rowid can be addressed. A
                // missing table or one without a rowid fails here.
                command.CommandText = "SELECT rowid FROM " + Quote(table) + " LIMIT 0";
                using (command.ExecuteReader()) { }
            }
        }
        internal static int DeleteBefore(SqliteConnection connection, string table, DateTime cutoff, string timeColumn = "Dts")
        {
            RequireRowIdentity(connection, table);
            SqliteStore.EnsureHistoryIndex(connection, table, timeColumn);
            int deleted = 0;
            while (true)
            {
                int count = DeleteBeforeBatch(connection, table, cutoff, timeColumn, 1000);
                // checked makes the running total throw instead of wrapping past int.MaxValue.
                deleted = checked(deleted + count);
                if (count == 0) return deleted;
                // Each batch commits on its own. The 10 ms pause between batches gives other
                // connections a chance to use the database.
                System.Threading.Thread.Sleep(10);
            }
        }

        internal static int DeleteBeforeBatch(SqliteConnection connection, string table, DateTime cutoff, string timeColumn, int batchSize)
        {
            if (batchSize < 1 || batchSize > 1000) throw new ArgumentOutOfRangeException("batchSize");
            RequireRowIdentity(connection, table);
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Rows are ordered by ARC_DATE and then rowid, so repeated batches remove a stable
                // oldest-first slice. The cutoff is passed as a tick count for ARC_DATE's result
                // to be compared against.
                command.CommandText = "DELETE FROM " + Quote(table) + " WHERE rowid IN (SELECT rowid FROM " + Quote(table) + " WHERE ARC_DATE(" + Quote(timeColumn) + ") < @cutoff ORDER BY ARC_DATE(" + Quote(timeColumn) + "),rowid LIMIT @batch)";
                command.Parameters.AddWithValue("@cutoff", cutoff.Ticks);
                command.Parameters.AddWithValue("@batch", batchSize);
                int deleted = command.ExecuteNonQuery();
                transaction.Commit();
                return deleted;
            }
        }
        private static string Quote(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A table/column identifier is required.");
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}

/*
 * Loads and saves user profiles, rows of Call, Configuration and Dts, between a DataTable and the
 * [User] table. Save walks the table in batches of at most 500 changed rows, optionally limited to
 * one call sign. Each batch runs in its own transaction with three prepared commands. Deleting a
 * profile also deletes the saved DX filters owned by that call. Only after a batch commits are its
 * rows marked unchanged. The connection opens only when a batch has changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase.Sqlite
{
    internal static class SqliteProfileStore
    {
        internal static DataTable Load(string connectionString, DataTable schema)
        {
            using (var connection = SqliteStore.Open(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Call,Configuration,Dts FROM [User]";
                return SqliteStore.ReadTable(command, schema, null);
            }
        }
        /// <summary>
        /// Returns the total number of affected rows. If a batch fails, nothing in it is committed
        /// and its rows keep their pending state. Batches committed earlier stay saved.
        /// </summary>
        internal static int Save(string connectionString, DataTable table, string selectedCall = null)
        {
            var changed = new List<DataRow>(500);
            int i = 0, rows = 0;
            SqliteConnection connection = null;
            try
            {
                while (i < table.Rows.Count)
                {
                    while (i < table.Rows.Count && changed.Count < 500)
                    {
                        DataRow row = table.Rows[i++];
                        if (row.RowState != DataRowState.Unchanged && row.RowState != DataRowState.Detached)
                        {
                            // A deleted row exposes only its Original version, so the key is read
                            // from that version.
                            object key = row["Call", row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current];
                            if (selectedCall == null || string.Equals(Convert.ToString(key), selectedCall, StringComparison.OrdinalIgnoreCase)) changed.Add(row);
                        }
                    }
                    // changed is empty only after the inner loop has reached the end of the table,
                    // so continue ends the outer loop.
                    if (changed.Count == 0) continue;
                    if (connection == null) connection = SqliteStore.Open(connectionString);
                    // The collation is looked up for each batch and used in the UPDATE and DELETE
                    // key comparisons.
                    string collation = SqliteLegacyTextContract.KeyCollation(connection, null);
                    using (var transaction = connection.BeginTransaction())
                    using (var add = Prepare(connection, transaction, "INSERT INTO [User] (Call,Configuration,Dts) VALUES (@call,@config,@date)", "@call", "@config", "@date"))
                    using (var save = Prepare(connection, transaction, "UPDATE [User] SET Configuration=@config,Dts=@date WHERE Call=@call COLLATE " + collation, "@call", "@config", "@date"))
                    using (var erase = Prepare(connection, transaction, "DELETE FROM [User] WHERE Call=@call COLLATE " + collation, "@call"))
                    {
                        int batchRows = 0, batchDeleted = 0;
                        foreach (DataRow row in changed)
                    {
                        bool isDelete = row.RowState == DataRowState.Deleted;
                        var command = isDelete ? erase : row.RowState == DataRowState.Added ? add : save;
                        object key = row["Call", isDelete ? DataRowVersion.Original : DataRowVersion.Current];
                        command.Parameters["@call"].Value = SqliteStore.StoreValue(key);
                        if (isDelete)
                        {
                            // Filters owned by the profile are deleted in the same transaction, so
                            // they stay if the profile delete rolls back.
                            SavedDxFilterStore.DeleteOwned(connection, transaction, Convert.ToString(key));
                            batchDeleted++;
                        }
                        else
                        {
                            command.Parameters["@config"].Value = SqliteStore.StoreValue(row["Configuration"]);
                            command.Parameters["@date"].Value = SqliteStore.StoreValue(row["Dts"]);
                        }
                        int count = command.ExecuteNonQuery();
                        // Zero affected rows means the stored row is no longer there to update or
                        // delete. Throwing before the commit rolls back the whole batch.
                        if (count == 0) throw new DBConcurrencyException("The saved user profile changed outside this cache.");
                        batchRows += count;
                    }
                        transaction.Commit();
                        // AcceptChanges removes deleted rows from table.Rows, which shifts every
                        // later row down. All of these rows were before i, so i moves back by
                        // their count. For example, five rows with rows 1 and 3 deleted leave
                        // three rows, and i goes from 5 to 3.
                        foreach (DataRow row in changed) row.AcceptChanges();
                        rows += batchRows; i -= batchDeleted; changed.Clear();
                    }
                }
                return rows;
            }
            finally { if (connection != null) connection.Dispose(); }
        }

        /// <summary>
        /// Creates a command bound to the transaction, with every parameter set to DBNull, and
        /// prepares it once for reuse. The command is disposed if preparing it fails.
        /// </summary>
        private static SqliteCommand Prepare(SqliteConnection connection, SqliteTransaction transaction, string sql, params string[] parameters)
        {
            var command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction; command.CommandText = sql;
                foreach (string parameter in parameters) command.Parameters.AddWithValue(parameter, DBNull.Value);
                command.Prepare(); return command;
            }
            catch { command.Dispose(); throw; }
        }
    }
}

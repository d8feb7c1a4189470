/*
 * Stores typed DataTable rows in a SQLite file and reads them back. Open and OpenReadOnly return
 * unpooled connections, and Open also checks that WAL journaling and FULL sync are in effect.
 * StoreValue and ReadValue convert CLR values to and from the text and integer forms kept in the
 * database. Writes become WriteOperation snapshots that WriteBatch commits in bounded
 * transactions; committed rows are accepted and subtracted from the per-table pending count in
 * HistoryWriteRuntime. That runtime caps uncommitted rows under the caller's cache gate and asks
 * HistoryFlushCoordinator for background flushes, whose totals HistorySaveLog writes to the log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ArcEngine.ArcDatabase.Sqlite
{
    internal static class SqliteStore
    {
        /// <summary>
        /// Lock and flag that make the provider setup below run at most once per process, even when
        /// several threads open connections at the same time.
        /// </summary>
        private static readonly object Initialization = new object();
        private static bool initialized;

        /// <summary>
        /// Both open methods call this first, so callers never have to set up the SQLitePCL
        /// provider themselves.
        /// </summary>
        internal static void InitializeProvider()
        {
            lock (Initialization)
            {
                if (!initialized)
                {
                    raw.SetProvider(new SQLite3Provider_sqlite3());
                    initialized = true;
                }
            }
        }

        /// <summary>
        /// Opens an existing file for writing: ReadWrite mode does not create the file, so a
        /// missing database fails here instead of producing an empty one.
        /// </summary>
        internal static SqliteConnection Open(string connectionString)
        {
            InitializeProvider();
            var builder = new SqliteConnectionStringBuilder(connectionString);
            // Blank or in-memory data sources are rejected, because the history written here must
            // outlive the connection.
            if (string.IsNullOrWhiteSpace(builder.DataSource) || builder.DataSource == ":memory:")
            {
                throw new ArgumentException("A persistent database path is required.");
            }

            builder.Mode = SqliteOpenMode.ReadWrite;
            // With pooling off, disposing the connection closes the file handle; DefaultTimeout is
            // the command timeout in seconds.
            builder.Pooling = false;
            builder.DefaultTimeout = 5;

            var connection = new SqliteConnection(builder.ToString());
            try
            {
                connection.Open();
                SqliteLegacyTextContract.ConfigureForWrite(connection);
                SqliteFilterFunctions.ConfigureDates(connection);
                using (var command = connection.CreateCommand())
                {
                    // WAL lets readers continue while a batch is being written, FULL sync makes
                    // each commit durable, busy_timeout waits up to 5000 ms for locks, and
                    // foreign_keys turns constraint checks on for this connection.
                    command.CommandText =
                        "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; "
                        + "PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
                    command.ExecuteNonQuery();
                    // Setting journal_mode can fall back silently to another mode, so the mode
                    // actually in effect is read back; anything other than "wal" fails the open.
                    command.CommandText = "PRAGMA journal_mode";
                    if (Convert.ToString(command.ExecuteScalar()) != "wal")
                    {
                        throw new IOException("SQLite WAL mode is unavailable.");
                    }

                    command.CommandText = "PRAGMA synchronous";
                    if (Convert.ToInt32(command.ExecuteScalar(),
                        CultureInfo.InvariantCulture) != 2)
                    {
                        throw new IOException("SQLite durable commits are unavailable.");
                    }
                }
                return connection;
            }
            catch
            {
                // A failed open or failed check disposes the half-configured connection before
                // rethrowing, so no file handle is left behind.
                connection.Dispose();
                throw;
            }
        }

        internal static SqliteConnection OpenReadOnly(string connectionString)
        {
            InitializeProvider();
            var builder = new SqliteConnectionStringBuilder(connectionString);
            if (string.IsNullOrWhiteSpace(builder.DataSource)
                || builder.DataSource == ":memory:")
            {
                throw new ArgumentException("Persistent database path required.");
            }

            builder.Mode = SqliteOpenMode.ReadOnly;
            builder.Pooling = false;
            builder.DefaultTimeout = 5;
            var connection = new SqliteConnection(builder.ToString());
            try
            {
                connection.Open();
                SqliteLegacyTextContract.Configure(connection);
                SqliteFilterFunctions.ConfigureDates(connection);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Converts a value into the form it is stored in: null and DBNull become DBNull, DateTime
        /// becomes a round-trip "O" string that keeps its Kind, decimal becomes invariant text so
        /// no precision is lost (1.5m is stored as "1.5"), Guid becomes the 36-character hyphenated
        /// form, bool becomes 1L or 0L, and any other value passes through unchanged.
        /// </summary>
        internal static object StoreValue(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return DBNull.Value;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("O", CultureInfo.InvariantCulture);
            }
            if (value is decimal)
            {
                return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            }
            if (value is Guid)
            {
                return ((Guid)value).ToString("D");
            }
            return value is bool ? ((bool)value ? 1L : 0L) : value;
        }

        /// <summary>
        /// Reverses StoreValue for a column of the given type. DateTime text must match "O" exactly
        /// or a FormatException follows, and RoundtripKind restores the stored Kind. byte[] values
        /// pass through unchanged. Anything else goes through Convert.ChangeType, so "1.5" becomes
        /// 1.5m and 1L becomes true for a bool column; an integer too large for an Int32 column
        /// throws OverflowException.
        /// </summary>
        internal static object ReadValue(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
            {
                return DBNull.Value;
            }
            if (type == typeof(DateTime))
            {
                return DateTime.ParseExact(
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return type == typeof(byte[]) ? value
                : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads a reader's rows into a copy of the schema table. Every result column must be a
        /// stored column that is expected exactly once, and names are matched case-insensitively.
        /// </summary>
        internal static DataTable ReadTable(
            SqliteCommand command,
            DataTable schema,
            string[] projection = null)
        {
            if (command == null || schema == null)
            {
                throw new ArgumentNullException();
            }
            // Clone copies the columns and constraints but no rows, so the caller's schema table
            // is never filled.
            var rows = schema.Clone();
            using (var reader = command.ExecuteReader())
            {
                var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Without a projection, every column that is not computed by an Expression must
                // appear in the result.
                if (projection == null)
                {
                    foreach (DataColumn column in rows.Columns)
                    {
                        if (string.IsNullOrEmpty(column.Expression))
                        {
                            expected.Add(column.ColumnName);
                        }
                    }
                }
                else
                {
                    foreach (var name in projection)
                    {
                        // A projection entry that is repeated, unknown, or computed makes the call
                        // throw before any row is read.
                        if (!expected.Add(name) || !rows.Columns.Contains(name)
                            || !string.IsNullOrEmpty(rows.Columns[name].Expression))
                        {
                            throw new InvalidDataException(
                                "Invalid stored projection: " + name);
                        }
                    }
                }
                // The count check together with the per-name check below means the result columns
                // are exactly the expected set, in any order; for example, an extra column or a
                // missing one throws.
                if (reader.FieldCount != expected.Count)
                {
                    throw new InvalidDataException(
                        "Database projection does not match the typed table schema.");
                }
                var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var columns = new DataColumn[reader.FieldCount];
                for (int index = 0; index < columns.Length; index++)
                {
                    var name = reader.GetName(index);
                    if (!accepted.Add(name) || !expected.Contains(name))
                    {
                        throw new InvalidDataException(
                            "Unexpected database column: " + name);
                    }
                    // Caches the DataColumn for each reader position so that the row loop does not
                    // look up columns by name.
                    columns[index] = rows.Columns[name];
                }
                // BeginLoadData suspends notifications and constraint checks while rows load;
                // EndLoadData runs in finally so the table is never left in load mode, and
                // constraints are checked at that point.
                rows.BeginLoadData();
                try
                {
                    while (reader.Read())
                    {
                        var row = rows.NewRow();
                        for (int index = 0; index < columns.Length; index++)
                        {
                            row[columns[index]] = ReadValue(reader.GetValue(index),
                                columns[index].DataType);
                        }
                        rows.Rows.Add(row);
                    }
                }
                finally
                {
                    rows.EndLoadData();
                }
            }
            // Marks every loaded row Unchanged; the insert paths below write only Added rows, so
            // rows read back are never inserted again.
            rows.AcceptChanges();
            return rows;
        }

        /// <summary>
        /// Returns at most count rows from tableName, newest first by ARC_DATE of the time column,
        /// after filtering them through the translated history filter. A count of 0 is allowed and
        /// returns an empty table.
        /// </summary>
        internal static DataTable ReadHistory(
            string connectionString,
            DataTable schema,
            string tableName,
            string[] projection,
            string filter,
            int count, string timeColumn = "Dts")
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            var columns = new string[projection.Length];
            for (int index = 0; index < columns.Length; index++)
            {
                // Each projected name is quoted as an identifier, and the same names are passed to
                // ReadTable, which checks them against the schema.
                columns[index] = Quote(projection[index]);
            }
            using (var connection = Open(connectionString))
            using (var command = connection.CreateCommand())
            {
                // Filter functions are configured for this schema before the filter text is
                // translated and run on the same connection.
                SqliteFilterFunctions.Configure(connection, schema);
                var where = ArcEngine.ArcCaches.DxHistoryFilterSql.TranslateSqlite(
                    schema, filter);
                // An empty translation means no WHERE clause; the row limit is bound as a
                // parameter instead of being written into the SQL text.
                command.CommandText = "SELECT " + string.Join(",", columns)
                    + " FROM " + Quote(tableName) + (where.Length == 0
                        ? "" : " WHERE " + where)
                    + " ORDER BY ARC_DATE(" + Quote(timeColumn) + ") DESC"
                    + " LIMIT @count";
                command.Parameters.AddWithValue("@count", count);
                return ReadTable(command, schema, projection);
            }
        }

        /// <summary>
        /// Creates the history index outside any transaction.
        /// </summary>
        internal static void EnsureHistoryIndex(SqliteConnection connection,
            string tableName, string timeColumn = "Dts")
        {
            EnsureHistoryIndexInTransaction(connection, tableName, timeColumn, null);
        }

        /// <summary>
        /// Creates the descending index on ARC_DATE of the time column if it is missing; for
        /// example, table Dx and column Dts give IX_ARC6_Dx_Dts_Ticks.
        /// </summary>
        internal static void EnsureHistoryIndexInTransaction(
            SqliteConnection connection, string tableName, string timeColumn,
            SqliteTransaction transaction)
        {
            var indexName = "IX_ARC6_" + tableName + "_" + timeColumn + "_Ticks";
            var createSql = "CREATE INDEX " + Quote(indexName) + " ON "
                + Quote(tableName) + " (ARC_DATE(" + Quote(timeColumn) + ") DESC)";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // SQLite keeps an index's CREATE statement as it was written, so an existing index
                // matches only if its text is exactly createSql.
                command.CommandText = "SELECT sql FROM sqlite_schema "
                    + "WHERE type='index' AND name=@name";
                command.Parameters.AddWithValue("@name", indexName);
                var existing = command.ExecuteScalar();
                if (existing != null)
                {
                    if (!string.Equals(
                        Convert.ToString(existing, CultureInfo.InvariantCulture),
                        createSql, StringComparison.Ordinal))
                    {
                        // An index with the expected name but a different definition is reported
                        // instead of being replaced or silently used.
                        throw new InvalidDataException(
                            "Incompatible history index: " + indexName);
                    }
                    return;
                }
                // The CREATE statement takes no parameters, so the @name binding from the lookup
                // is removed before the same command is reused.
                command.Parameters.Clear();
                command.CommandText = createSql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A fixed SQL statement with its parameter values captured at construction; later changes
        /// to the source row or array do not change what gets written.
        /// </summary>
        internal sealed class WriteOperation
        {
            internal readonly string Sql;
            internal readonly KeyValuePair<string, object>[] Parameters;

            internal WriteOperation(string sql,
                params KeyValuePair<string, object>[] parameters)
            {
                if (string.IsNullOrWhiteSpace(sql))
                {
                    throw new ArgumentException("SQL is required.");
                }
                Sql = sql;
                if (parameters == null)
                {
                    throw new ArgumentNullException("parameters");
                }
                // Both the parameter array and any byte[] values are copied, and each value is
                // converted with StoreValue right away, so the conversion happens while the caller
                // still holds whatever lock guards the row.
                Parameters =
                    (KeyValuePair<string, object>[])parameters.Clone();
                for (int index = 0; index < Parameters.Length; index++)
                {
                    object snapshot = Parameters[index].Value;
                    if (snapshot is byte[])
                    {
                        snapshot = ((byte[])snapshot).Clone();
                    }
                    Parameters[index] = new KeyValuePair<string, object>(
                        Parameters[index].Key, StoreValue(snapshot));
                }
            }
        }

        /// <summary>
        /// Runs the operations in one transaction and returns the total number of rows they
        /// changed. If any statement throws, the transaction is disposed without Commit and rolled
        /// back, so none of the batch is kept.
        /// </summary>
        internal static int WriteBatch(SqliteConnection connection,
            System.Collections.Generic.IList<WriteOperation> operations,
            int maximumRows = 500)
        {
            if (connection == null || operations == null)
            {
                throw new ArgumentNullException();
            }
            // The batch limit must lie between 1 and 1000 and the batch must fit within it; with
            // the default of 500, a list of 501 operations throws before anything runs.
            if (maximumRows < 1 || maximumRows > 1000
                || operations.Count > maximumRows)
            {
                throw new ArgumentOutOfRangeException("operations",
                    "The transaction batch exceeds its bound.");
            }
            if (operations.Count == 0)
            {
                return 0;
            }
            // Null entries are rejected before the transaction starts, so a bad list never leaves
            // a partly written batch.
            foreach (var operation in operations)
            {
                if (operation == null)
                {
                    throw new ArgumentException(
                        "A batch contains a null operation.", "operations");
                }
            }
            int changed = 0;
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                foreach (var operation in operations)
                {
                    // The command is reused only when the SQL text and the ordered parameter names
                    // match the previous statement. On the first pass the command has no SQL yet,
                    // so it is always set up there. A run of inserts from one PrepareInsert
                    // delegate shares text and @p0..@pN names, so it is prepared once and
                    // afterwards only rebinds values.
                    bool compatible = command.CommandText == operation.Sql
                        && command.Parameters.Count == operation.Parameters.Length;
                    if (compatible)
                    {
                        for (int index = 0; index < operation.Parameters.Length;
                            index++)
                        {
                            if (command.Parameters[index].ParameterName
                                != operation.Parameters[index].Key)
                            {
                                compatible = false;
                                break;
                            }
                        }
                    }
                    if (!compatible)
                    {
                        command.CommandText = operation.Sql;
                        command.Parameters.Clear();
                        foreach (var pair in operation.Parameters)
                        {
                            command.Parameters.AddWithValue(pair.Key, pair.Value);
                        }
                        command.Prepare();
                    }
                    else
                    {
                        for (int index = 0;
                            index < operation.Parameters.Length; index++)
                        {
                            command.Parameters[index].Value =
                                operation.Parameters[index].Value;
                        }
                    }
                    // The affected-row counts are summed, so inserts usually add one per
                    // operation.
                    changed += command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            return changed;
        }

        private static Func<DataRow, WriteOperation> PrepareInsert(
            DataTable table, string tableName, string[] columnNames)
        {
            if (table == null || columnNames == null)
            {
                throw new ArgumentNullException();
            }
            if (columnNames.Length == 0)
            {
                throw new ArgumentException("Stored columns are required.");
            }
            var columns = new DataColumn[columnNames.Length];
            var names = new string[columnNames.Length];
            var parameters = new string[columnNames.Length];
            var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < columnNames.Length; index++)
            {
                var name = columnNames[index];
                // Stored column names must be unique without regard to case, must exist in the
                // table, and must not be computed columns.
                if (!accepted.Add(name) || !table.Columns.Contains(name)
                    || !string.IsNullOrEmpty(table.Columns[name].Expression))
                {
                    throw new InvalidDataException(
                        "Invalid stored cache column: " + name);
                }
                columns[index] = table.Columns[name];
                names[index] = Quote(name);
                parameters[index] = "@p" + index.ToString(
                    CultureInfo.InvariantCulture);
            }
            var sql = "INSERT INTO " + Quote(tableName) + " ("
                + string.Join(",", names) + ") VALUES ("
                + string.Join(",", parameters) + ")";
            return delegate(DataRow row)
            {
                var values = new KeyValuePair<string, object>[columns.Length];
                for (int index = 0; index < columns.Length; index++)
                {
                    values[index] = new KeyValuePair<string,
                        object>(parameters[index], row[columns[index]]);
                }
                return new WriteOperation(sql, values);
            };
        }

        /// <summary>
        /// Writes up to remaining queued DX rows in batches of at most 500; remaining 1200 gives
        /// batches of 500, 500 and 200. The gate is held only while rows are taken from the queue
        /// and while they are settled, never during the database write.
        /// </summary>
        internal static int InsertAddedDxRows(string connectionString,
            DataTable table, string[] columns, object gate,
            System.Collections.Generic.Queue<DataRow> queued, int remaining)
        {
            if (remaining == 0)
            {
                return 0;
            }
            Func<DataRow, WriteOperation> createOperation;
            lock (gate)
            {
                // The insert delegate is built under the gate because it reads the table's column
                // collection.
                createOperation = PrepareInsert(table, "Dx", columns);
            }
            const int maximumRows = 500;
            var pending = new System.Collections.Generic.List<DataRow>(maximumRows);
            var operations =
                new System.Collections.Generic.List<WriteOperation>(maximumRows);
            int saved = 0;
            SqliteConnection connection = null;
            try
            {
                while (remaining > 0)
                {
                    lock (gate)
                    {
                        // Rows are copied from the front of the queue without being removed, so a
                        // failed write leaves them queued for a later retry. The loop stops early
                        // when the queue holds fewer rows than the limit.
                        foreach (DataRow row in queued)
                        {
                            pending.Add(row);
                            operations.Add(createOperation(row));
                            if (pending.Count == Math.Min(maximumRows,
                                remaining))
                            {
                                break;
                            }
                        }
                    }
                    if (pending.Count == 0)
                    {
                        break;
                    }
                    if (connection == null)
                    {
                        connection = Open(connectionString);
                    }
                    var changed = WriteBatch(connection,
                        operations, maximumRows);
                    // After the commit, the same number of rows is dequeued from the front and
                    // accepted; this matches the rows written as long as no other caller removed
                    // rows in between, and FlushDx makes callers take budget.Writer first.
                    lock (gate)
                    {
                        foreach (var row in pending)
                        {
                            row.AcceptChanges();
                            queued.Dequeue();
                        }
                        HistoryWriteRuntime.Committed(table, pending.Count);
                    }
                    // An empty queue ends the loop before remaining reaches zero, and the
                    // connection is opened only once a batch exists.
                    remaining -= pending.Count;
                    saved += changed;
                    HistorySaveLog.Record("Dx", changed);
                    pending.Clear();
                    operations.Clear();
                }
                return saved;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes every Added row of the table, in table order, in transactions of at most 500 rows
        /// and returns the number of rows inserted. Rows that are not in the Added state are
        /// skipped.
        /// </summary>
        internal static int InsertAddedRows(string connectionString, DataTable table,
            string tableName, string[] columnNames)
        {
            var createOperation = PrepareInsert(table, tableName, columnNames);
            const int maximumRows = 500;
            var pending = new System.Collections.Generic.List<DataRow>(maximumRows);
            var operations =
                new System.Collections.Generic.List<WriteOperation>(maximumRows);
            int saved = 0;
            SqliteConnection connection = null;
            try
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState != DataRowState.Added)
                    {
                        continue;
                    }
                    pending.Add(row);
                    operations.Add(createOperation(row));
                    if (pending.Count == maximumRows)
                    {
                        CommitAddedRows(connectionString, ref connection, pending,
                            operations, ref saved);
                    }
                }
                // Commits the remainder that did not fill a whole batch.
                if (pending.Count != 0)
                {
                    CommitAddedRows(connectionString, ref connection, pending,
                        operations, ref saved);
                }
                return saved;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the connection on first use through the ref parameter, so every batch of one call
        /// shares a single connection. Rows are accepted and counted only after WriteBatch
        /// succeeds; if it throws, the rows stay Added and the lists are not cleared. pending must
        /// not be empty, because its first row gives the table.
        /// </summary>
        private static void CommitAddedRows(string connectionString,
            ref SqliteConnection connection,
            System.Collections.Generic.List<DataRow> pending,
            System.Collections.Generic.List<WriteOperation> operations,
            ref int saved)
        {
            if (connection == null)
            {
                connection = Open(connectionString);
            }
            var changed = WriteBatch(connection, operations);
            foreach (var row in pending)
            {
                row.AcceptChanges();
            }
            HistoryWriteRuntime.Committed(pending[0].Table, pending.Count);
            saved += changed;
            HistorySaveLog.Record(pending[0].Table.TableName, changed);
            pending.Clear();
            operations.Clear();
        }

        /// <summary>
        /// Wraps an identifier in double quotes and doubles any quote inside it, so my"col becomes
        /// "my""col"; a blank identifier throws.
        /// </summary>
        private static string Quote(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("An identifier is required.");
            }
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Runs a TRUNCATE checkpoint and throws unless it fully completed; the first result column
        /// is the busy flag, which is nonzero when other connections blocked the checkpoint.
        /// </summary>
        internal static void RequireCheckpoint(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetInt64(0) != 0L)
                    {
                        throw new IOException(
                            "SQLite has active readers; publication must wait for a complete checkpoint.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tracks, for each cached table, how many admitted rows are not yet committed, and blocks
    /// admission once 10000 rows are pending. Budgets live in a ConditionalWeakTable, so a budget
    /// is dropped when its table is collected.
    /// </summary>
    internal static class HistoryWriteRuntime
    {
        internal const int MaximumPendingRows = 10000;
        /// <summary>
        /// Per-table state: Pending counts uncommitted Added rows and changes under the cache gate.
        /// DxRows stays null until FlushDx first builds it, after which AdmitCore appends to it.
        /// Writer makes DX flushes of one table take turns.
        /// </summary>
        private sealed class Budget
        {
            internal int Pending;
            internal System.Collections.Generic.Queue<DataRow> DxRows;
            internal readonly object Writer = new object();
        }
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataTable, Budget>
            budgets = new System.Runtime.CompilerServices.ConditionalWeakTable<DataTable, Budget>();
        /// <summary>
        /// Once set, admission that is blocked on a full budget throws instead of waiting again.
        /// </summary>
        private static readonly System.Threading.ManualResetEvent shutdown =
            new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Read and written with Volatile so that a flush sink installed or cleared on one thread
        /// is seen by admitting threads.
        /// </summary>
        private static Action requestFlush;
        internal static void SetFlushSink(Action sink)
        {
            System.Threading.Volatile.Write(ref requestFlush, sink);
        }
        internal static void BeginShutdown()
        {
            shutdown.Set();
        }
        /// <summary>
        /// Returns 0 for a table that has no budget yet; the read is volatile because FlushDx calls
        /// this outside the gate.
        /// </summary>
        internal static int Pending(DataTable table)
        {
            Budget budget;
            return budgets.TryGetValue(table, out budget)
                ? System.Threading.Volatile.Read(ref budget.Pending) : 0;
        }
        /// <summary>
        /// Subtracts committed rows from the table's budget and does nothing for tables without
        /// one; a negative result means the count no longer matches the rows and throws.
        /// </summary>
        internal static void Committed(DataTable table, int rows)
        {
            Budget budget;
            if (budgets.TryGetValue(table, out budget))
            {
                budget.Pending -= rows;
                if (budget.Pending < 0)
                {
                    throw new InvalidOperationException(
                        "History pending-row accounting diverged.");
                }
            }
        }
        internal static void Admit(string connectionString, DataTable table,
            string tableName, string[] columns, object gate, DataRow row,
            bool persistent = true)
        {
            AdmitCore(connectionString, table, tableName, columns, gate, row,
                persistent, false);
        }
        internal static void AdmitDx(string connectionString, DataTable table,
            string[] columns, object gate, DataRow row, bool persistent)
        {
            AdmitCore(connectionString, table, "Dx", columns, gate, row,
                persistent, true);
        }
        /// <summary>
        /// Adds row to table under the gate the caller must already hold. Persistent rows count
        /// against the budget, and when the budget is full this blocks until a flush makes room.
        /// </summary>
        private static void AdmitCore(string connectionString, DataTable table,
            string tableName, string[] columns, object gate, DataRow row,
            bool persistent, bool detached)
        {
            if (!System.Threading.Monitor.IsEntered(gate))
            {
                throw new System.Threading.SynchronizationLockException(
                    "History admission requires its cache gate.");
            }
            // Non-persistent rows are accepted at once, so they are never counted and never
            // written.
            if (!persistent)
            {
                table.Rows.Add(row);
                row.AcceptChanges();
                return;
            }
            // The first admission for a table creates its budget by counting the Added rows
            // already present.
            var budget = budgets.GetValue(table, value =>
            {
                var result = new Budget();
                foreach (DataRow existing in value.Rows)
                {
                    if (existing.RowState == DataRowState.Added)
                    {
                        result.Pending++;
                    }
                }
                return result;
            });
            // The condition is checked again after each attempt because the gate may have been
            // released, so after the loop Pending is below 10000 and at most 10000 once this row
            // is added.
            while (budget.Pending >= MaximumPendingRows)
            {
                if (shutdown.WaitOne(0))
                {
                    throw new OperationCanceledException(
                        "Server shutdown canceled blocked history admission.");
                }
                // The DX path must release the gate because FlushDx refuses to start while it is
                // held; a failed flush waits up to one second, or less if shutdown begins, before
                // the gate is taken back.
                if (detached)
                {
                    System.Threading.Monitor.Exit(gate);
                    try
                    {
                        FlushDx(connectionString, table, columns, gate);
                    }
                    catch
                    {
                        shutdown.WaitOne(1000);
                    }
                    finally
                    {
                        System.Threading.Monitor.Enter(gate);
                    }
                    continue;
                }
                // Other tables are written synchronously while the gate is held; only on failure
                // is the gate released for up to a second so that other threads can proceed before
                // the retry.
                try
                {
                    SqliteStore.InsertAddedRows(connectionString, table, tableName, columns);
                }
                catch
                {
                    System.Threading.Monitor.Exit(gate);
                    try
                    {
                        shutdown.WaitOne(1000);
                    }
                    finally
                    {
                        System.Threading.Monitor.Enter(gate);
                    }
                }
            }
            table.Rows.Add(row);
            budget.Pending++;
            // Once FlushDx has built the DX queue, new rows are appended so the next flush sees
            // them in admission order.
            if (budget.DxRows != null)
            {
                budget.DxRows.Enqueue(row);
            }
            // A flush is requested each time Pending reaches a multiple of 500, e.g. going from
            // 499 to 500 or from 999 to 1000.
            if (budget.Pending % 500 == 0)
            {
                var request = System.Threading.Volatile.Read(ref requestFlush);
                if (request != null)
                {
                    request();
                }
            }
        }
        /// <summary>
        /// Flushes queued DX rows and returns the number of rows inserted; it must start outside
        /// the gate because the insert loop takes the gate only around short steps.
        /// </summary>
        internal static int FlushDx(string connectionString, DataTable table,
            string[] columns, object gate)
        {
            if (System.Threading.Monitor.IsEntered(gate))
            {
                throw new System.Threading.SynchronizationLockException(
                    "DX flush must start outside the cache gate.");
            }
            Budget budget;
            lock (gate)
            {
                budget = budgets.GetValue(table, value =>
                {
                    var result = new Budget();
                    foreach (DataRow row in value.Rows)
                    {
                        if (row.RowState == DataRowState.Added)
                        {
                            result.Pending++;
                        }
                    }
                    return result;
                });
                // On the first flush the queue is filled with the table's Added rows in table
                // order; AdmitCore appends later rows.
                if (budget.DxRows == null)
                {
                    budget.DxRows = new System.Collections.Generic.Queue<DataRow>();
                    foreach (DataRow row in table.Rows)
                    {
                        if (row.RowState == DataRowState.Added)
                        {
                            budget.DxRows.Enqueue(row);
                        }
                    }
                }
            }
            lock (budget.Writer)
            {
                // Writer lets one flush per table run at a time, and Pending is read when the
                // flush starts, so rows admitted later wait for the next flush.
                return SqliteStore.InsertAddedDxRows(connectionString, table,
                    columns, gate, budget.DxRows, Pending(table));
            }
        }
    }

    /// <summary>
    /// Runs a flush action on the thread pool when admission asks for one and every 10 seconds from
    /// a timer, with at most one run queued or active at a time.
    /// </summary>
    internal sealed class HistoryFlushCoordinator : IDisposable
    {
        private readonly Action flush;
        private System.Threading.Timer timer;
        private bool scheduled;
        private bool disposed;
        private readonly object gate = new object();
        private readonly object execution = new object();

        internal HistoryFlushCoordinator(Action flush)
        {
            if (flush == null)
            {
                throw new ArgumentNullException("flush");
            }
            this.flush = flush;
            // Registering Request as the sink is what lets AdmitCore trigger flushes at 500-row
            // steps.
            HistoryWriteRuntime.SetFlushSink(Request);
            timer = new System.Threading.Timer(delegate { Request(); },
                null, 10000, 10000);
        }

        /// <summary>
        /// Ignores requests after disposal or while a run is queued or active, so requests that
        /// arrive during a flush are dropped and the timer's next tick covers them.
        /// </summary>
        internal void Request()
        {
            lock (gate)
            {
                if (disposed || scheduled)
                {
                    return;
                }
                scheduled = true;
                try
                {
                    // If queuing fails or throws, scheduled is reset so a later request can try
                    // again.
                    if (!System.Threading.ThreadPool.QueueUserWorkItem(
                        delegate { Run(); }))
                    {
                        scheduled = false;
                    }
                }
                catch
                {
                    scheduled = false;
                    throw;
                }
            }
        }

        /// <summary>
        /// The execution lock lets Dispose wait for an active run. Failures are logged instead of
        /// rethrown because an unhandled exception on a thread-pool thread ends the process; the
        /// rows stay pending for the next flush.
        /// </summary>
        private void Run()
        {
            try
            {
                lock (execution)
                {
                    lock (gate)
                    {
                        if (disposed)
                        {
                            return;
                        }
                    }
                    flush();
                    HistorySaveLog.Report();
                }
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(typeof(HistoryFlushCoordinator))
                    .Error("Background history flush failed; pending rows remain for retry.", ex);
            }
            finally
            {
                // Cleared in finally, so an early return after disposal or a failed flush still
                // allows later requests.
                lock (gate)
                {
                    scheduled = false;
                }
            }
        }

        /// <summary>
        /// Marks the coordinator disposed before removing the sink and the timer, so any timer
        /// callback already under way finds disposed and returns.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }
            HistoryWriteRuntime.SetFlushSink(null);
            var active = System.Threading.Interlocked.Exchange(ref timer, null);
            if (active != null)
            {
                active.Dispose();
            }
            // Taking and releasing the execution lock waits for a flush that is already running to
            // finish before the final report.
            lock (execution)
            {
            }
            HistorySaveLog.Report(true);
        }
    }

    /// <summary>
    /// Adds up rows saved per table and the number of committed batches, and writes one summary
    /// line at most once a minute; the ordinal SortedDictionary keeps table names in a stable order
    /// in that line.
    /// </summary>
    internal static class HistorySaveLog
    {
        private static readonly object gate = new object();
        private static readonly System.Collections.Generic.SortedDictionary<string, long> rows =
            new System.Collections.Generic.SortedDictionary<string, long>(
            StringComparer.Ordinal);
        private static readonly System.Diagnostics.Stopwatch interval =
            System.Diagnostics.Stopwatch.StartNew();
        private static long transactions;

        /// <summary>
        /// Counts of zero or less are ignored, so empty batches are not counted as transactions.
        /// </summary>
        internal static void Record(string table, int count)
        {
            if (count <= 0)
            {
                return;
            }
            lock (gate)
            {
                long current;
                rows.TryGetValue(table, out current);
                rows[table] = current + count;
                transactions++;
            }
        }

        /// <summary>
        /// Skips reporting when nothing was recorded, and also when less than 60 seconds have
        /// passed unless final is set. The message is built and the counters reset under the lock,
        /// and it is logged after the lock is released.
        /// </summary>
        internal static void Report(bool final = false)
        {
            string message;
            lock (gate)
            {
                if (!final && interval.ElapsedMilliseconds < 60000
                    || transactions == 0)
                {
                    return;
                }
                var parts = new System.Collections.Generic.List<string>();
                foreach (var pair in rows)
                {
                    parts.Add(pair.Key + "=" + pair.Value.ToString(
                        CultureInfo.InvariantCulture));
                }
                message = "SQLite history saves: " + string.Join(", ", parts)
                    + "; committed transactions="
                    + transactions.ToString(CultureInfo.InvariantCulture)
                    + "; interval_seconds="
                    + interval.Elapsed.TotalSeconds.ToString("F1",
                        CultureInfo.InvariantCulture);
                rows.Clear();
                transactions = 0;
                interval.Restart();
            }
            log4net.LogManager.GetLogger(typeof(HistorySaveLog)).Info(message);
        }
    }
}

/*
 * Copies every user table from a staged SQL Server Compact database into a new SQLite file, checks
 * the copy row by row, and then adds indexes. Convert makes a fresh staging folder, copies the
 * source file into it, and opens that copy for reading. The SQLite target is created with the text
 * comparison rules taken from the source. For each table it reads the catalog, creates the target
 * table, and streams rows in 500-row transactions. It records a SHA-256 digest of each row in an
 * attached validation database, then reads the rows back and cancels those digests out. It
 * finishes with an integrity check and a WAL checkpoint, writing pipe-separated progress lines to
 * the console.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlServerCe;
using System.Linq;
using ArcEngine.ArcDatabase.Sqlite;
using Microsoft.Data.Sqlite;
using SQLitePCL;

/// <summary>
/// One-way source copy proof for narrow SQL CE 4.0 assessment databases.
/// The source SDF must be staged; output candidate is complete/checkpointed.
/// </summary>
internal static class SqlCeCopyConverter
{
    /// <summary>
    /// Walks from the full path up to its root through each parent directory. It throws if any
    /// element that exists carries the ReparsePoint attribute, so neither the source nor the
    /// staging folder can reach elsewhere through a link or junction. The loop ends when
    /// GetDirectoryName returns null at the root.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (string item = Path.GetFullPath(path); !String.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Linked assessment paths refused");
    }

    /// <summary>
    /// Bracket-quotes a SQL CE identifier by doubling any closing bracket, so a]b becomes [a]]b].
    /// </summary>
    private static string SourceId(string s)
    {
        return "[" + s.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Double-quotes a SQLite identifier by doubling any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string TargetId(string s)
    {
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Turns a source COLUMN_DEFAULT into a SQLite DEFAULT clause, and only three literal shapes
    /// get through. A plain signed decimal number is passed through as is. A string starting with
    /// N' loses its N, so N'abc' becomes 'abc'. Any other quoted string is kept as written. Every
    /// other expression, such as a function call, throws rather than being rewritten.
    /// </summary>
    private static string DefaultValue(string value)
    {
        string item = value.Trim();
        if (Regex.IsMatch(item, "^[-+]?[0-9]+(?:\\.[0-9]+)?$")) return item;
        if (item.StartsWith("N'", StringComparison.Ordinal)) return item.Substring(1);
        if (item.StartsWith("'", StringComparison.Ordinal) && item.EndsWith("'", StringComparison.Ordinal)) return item;
        throw new NotSupportedException("Default expression needs explicit migration support");
    }

    /// <summary>
    /// Maps the CLR type reported by the SQL CE reader to a SQLite column type. DateTime, decimal
    /// and Guid become TEXT so Store can keep them exactly as strings. Any type not listed throws,
    /// which stops the conversion for that table.
    /// </summary>
    private static string Kind(Type t)
    {
        if (t == typeof(byte[])) return "BLOB";
        if (t == typeof(string) || t == typeof(DateTime) || t == typeof(decimal) || t == typeof(Guid)) return "TEXT";
        if (t == typeof(float) || t == typeof(double)) return "REAL";
        if (t == typeof(bool) || t == typeof(byte) || t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint)) return "INTEGER";
        throw new NotSupportedException("Unsupported source type " + t.FullName);
    }

    /// <summary>
    /// Converts a source value into the form written to SQLite. DateTime uses the round-trip "O"
    /// format, decimal uses the invariant culture, Guid uses the hyphenated "D" form, and bool
    /// becomes 1 or 0 as a long. Read reverses each of these conversions.
    /// </summary>
    private static object Store(object x)
    {
        if (x == DBNull.Value) return x;
        if (x is DateTime) return ((DateTime)x).ToString("O", CultureInfo.InvariantCulture);
        if (x is decimal) return ((decimal)x).ToString(CultureInfo.InvariantCulture);
        if (x is Guid) return ((Guid)x).ToString("D");
        if (x is bool) return (bool)x ? 1L : 0L;
        return x;
    }

    /// <summary>
    /// Turns a value read back from SQLite into the source column's CLR type, so Digest sees the
    /// same type name and contents it saw on copy. For example, 1L in a bool column becomes true,
    /// and decimal text becomes a decimal again. The "O" string is parsed with RoundtripKind so the
    /// DateTime Kind is kept.
    /// </summary>
    private static object Read(object x, Type t)
    {
        if (x == DBNull.Value) return x;
        if (t == typeof(DateTime)) return DateTime.ParseExact(System.Convert.ToString(x, CultureInfo.InvariantCulture), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (t == typeof(Guid)) return Guid.Parse((string)x);
        if (t == typeof(byte[])) return x;
        return System.Convert.ChangeType(x, t, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds an order-sensitive fingerprint of one row and returns it as 64 uppercase hex
    /// characters. For each value it writes a null marker; for non-null values it also writes the
    /// CLR type name and then the contents. Byte arrays are written with their length, DateTime as
    /// ticks plus Kind, float and double in binary, and everything else as invariant text. A value
    /// with equal text but a different type therefore gives a different digest.
    /// </summary>
    private static string Digest(object[] row)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            // The writer is left open with leaveOpen, so the stream can still be read by ToArray
            // after the writer has flushed on dispose.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                foreach (object value in row)
                {
                    if (value == DBNull.Value) { writer.Write((byte)0); continue; }
                    writer.Write((byte)1);
                    writer.Write(value.GetType().FullName);
                    if (value is byte[])
                    {
                        byte[] b = (byte[])value;
                        writer.Write(b.Length);
                        writer.Write(b);
                    }
                    else if (value is DateTime)
                    {
                        writer.Write(((DateTime)value).Ticks);
                        writer.Write((int)((DateTime)value).Kind);
                    }
                    else if (value is float) writer.Write((float)value);
                    else if (value is double) writer.Write((double)value);
                    else writer.Write(System.Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "");
        }
    }

    /// <summary>
    /// Returns the source index name if no index with that name exists yet in the main SQLite
    /// schema. Otherwise it tries table_name_0, table_name_1 and so on, because SQLite index names
    /// share one namespace across all tables. For example, if IX_Code is taken, then for table
    /// Orders the next try is Orders_IX_Code_0.
    /// </summary>
    private static string AvailableIndexName(SqliteConnection connection, string name, string table)
    {
        string candidate = name;
        int ordinal = 0;
        for (;;)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM sqlite_schema WHERE type='index' AND name=@name";
                command.Parameters.AddWithValue("@name", candidate);
                if (System.Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return candidate;
            }
            candidate = table + "_" + name + "_" + ordinal.ToString(CultureInfo.InvariantCulture);
            ordinal++;
        }
    }

    /// <summary>
    /// A failAfter value above zero makes the copy throw an IOException once that many rows of the
    /// current table have been inserted. Zero turns this off.
    /// </summary>
    internal static void Convert(string sourceConnectionText, string source, string output, long failAfter = 0)
    {
        source = Path.GetFullPath(source); output = Path.GetFullPath(output);
        // The output folder must not exist yet, so the candidate, validation file and working copy
        // never mix with files from an earlier run.
        if (Directory.Exists(output)) throw new InvalidOperationException("Fresh conversion staging required");
        NoLinks(source); NoLinks(output);
        Directory.CreateDirectory(output);
        string sourceCopy = Path.Combine(output, "source-working.sdf");
        // SQL CE opens only this copy, with read-only cleared so Read Write mode succeeds. The
        // file at the source path is never opened.
        File.Copy(source, sourceCopy, false);
        File.SetAttributes(sourceCopy, File.GetAttributes(sourceCopy) & ~FileAttributes.ReadOnly);
        SQLitePCL.raw.SetProvider(new SQLite3Provider_sqlite3());
        string target = Path.Combine(output, "candidate.sqlite");
        Stopwatch sw = Stopwatch.StartNew();
        DbConnectionStringBuilder sourceBuilder = new DbConnectionStringBuilder { ConnectionString = sourceConnectionText };
        // These keys replace whatever the caller's connection text held for the file, mode and
        // temp folder, so any temp files also land inside the staging folder.
        sourceBuilder["Data Source"] = sourceCopy;
        sourceBuilder["File Mode"] = "Read Write";
        sourceBuilder["Temp File Directory"] = output;
        sourceBuilder["Max Database Size"] = 4091;
        using (SqlCeConnection src = new SqlCeConnection(sourceBuilder.ConnectionString))
        {
            var sqliteBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder();
            sqliteBuilder.DataSource = target;
            sqliteBuilder.Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate;
            // Turning pooling off means disposing the connection closes the SQLite file handle.
            sqliteBuilder.Pooling = false;
            using (SqliteConnection dst = new SqliteConnection(sqliteBuilder.ToString()))
            {
                src.Open();
                dst.Open();
                // Locale and case sensitivity come from the source database properties. They are
                // passed to SqliteLegacyTextContract.Install before any table exists, because the
                // column and index definitions below name the ARC6_LEGACY_TEXT_V1 collation.
                var sourceProperties = src.GetDatabaseInfo().ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                int lcid = Int32.Parse(sourceProperties["locale identifier"], CultureInfo.InvariantCulture);
                bool caseSensitive = Boolean.Parse(sourceProperties["case sensitive"]);
                SqliteLegacyTextContract.Install(dst, lcid, caseSensitive);
                using (SqliteCommand command = dst.CreateCommand())
                {
                    // auto_vacuum is set while the file still has no tables, which is the only
                    // point where SQLite applies it without a VACUUM.
                    command.CommandText = "PRAGMA auto_vacuum=INCREMENTAL; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;";
                    command.ExecuteNonQuery();
                    command.CommandText = "PRAGMA journal_mode";
                    // Each setting is read back because the assignments do not fail on their own
                    // if they are not applied. journal_mode must report "wal", and synchronous
                    // must report 2, which is FULL.
                    if (System.Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) != "wal") throw new InvalidOperationException("WAL not enabled");
                    command.CommandText = "PRAGMA synchronous";
                    if (System.Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 2) throw new InvalidOperationException("FULL durability not enabled");
                }
                using (SqliteCommand attach = dst.CreateCommand())
                {
                    // Row digests go to a separate attached file, not to memory, so validation
                    // memory does not grow with the number of rows.
                    attach.CommandText = "ATTACH DATABASE @file AS proof";
                    attach.Parameters.AddWithValue("@file", Path.Combine(output, "validation.sqlite"));
                    attach.ExecuteNonQuery();
                }
                var tables = new List<string>();
                using (SqlCeCommand command = new SqlCeCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='TABLE' ORDER BY TABLE_NAME", src))
                using (SqlCeDataReader reader = command.ExecuteReader())
                    while (reader.Read()) tables.Add(reader.GetString(0));
                // The table list is ordered by name, so tables are copied in a fixed order. A
                // source table with the comparison metadata name is refused.
                SqlCeIdentityTranslation.AssertReservedNames(tables);
                if (tables.Any(name => String.Equals(name, "__ARC6_TextComparison_v1", StringComparison.OrdinalIgnoreCase))) throw new NotSupportedException("Reserved legacy comparison metadata conflicts with source schema.");
                foreach (string table in tables)
                {
                    Stopwatch tableWatch = Stopwatch.StartNew();
                    long lastProgress = 0;
                    long validationMilliseconds = 0;
                    long indexMilliseconds = 0;
                    Console.WriteLine("SQLITE_PROGRESS|table=" + table + "|phase=schema|rows=0|elapsed_ms=0");
                    var identity = SqlCeIdentityTranslation.Read(src, table);
                    // Only PRIMARY KEY and UNIQUE constraints are accepted. Any other kind, such
                    // as FOREIGN KEY or CHECK, throws for this table.
                    using (SqlCeCommand constraints = new SqlCeCommand("SELECT CONSTRAINT_TYPE FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE TABLE_NAME=@table", src))
                    {
                        constraints.Parameters.AddWithValue("@table", table);
                        using (SqlCeDataReader reader = constraints.ExecuteReader())
                            while (reader.Read()) { string type = reader.GetString(0); if (type != "PRIMARY KEY" && type != "UNIQUE") throw new NotSupportedException("Source constraint requires explicit conversion support"); }
                    }
                    long rows = 0;
                    int commitBatches = 0;
                    // The digest table is dropped and rebuilt for every table, so counts never
                    // carry over from one table to the next. Remaining counts copies of each
                    // digest, which lets duplicate rows match by count.
                    using (SqliteCommand resetHashes = dst.CreateCommand()) { resetHashes.CommandText = "DROP TABLE IF EXISTS proof.RowHashes; CREATE TABLE proof.RowHashes (Digest TEXT PRIMARY KEY, Remaining INTEGER NOT NULL) WITHOUT ROWID"; resetHashes.ExecuteNonQuery(); }
                    var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (SqlCeCommand columnInfo = new SqlCeCommand("SELECT COLUMN_NAME,IS_NULLABLE,COLUMN_DEFAULT FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@table", src))
                    {
                        columnInfo.Parameters.AddWithValue("@table", table);
                        // A column is required only when IS_NULLABLE is exactly "NO". Defaults are
                        // keyed by column name without regard to case.
                        using (SqlCeDataReader reader = columnInfo.ExecuteReader())
                            while (reader.Read()) { if (reader.GetString(1) == "NO") required.Add(reader.GetString(0)); if (!reader.IsDBNull(2)) defaults[reader.GetString(0)] = System.Convert.ToString(reader[2], CultureInfo.InvariantCulture); }
                    }
                    var indexCatalog = new Dictionary<string, List<Tuple<string, bool>>>(StringComparer.Ordinal);
                    var unique = new HashSet<string>();
                    var primaryIndexes = new HashSet<string>();
                    // Rows come ordered by ordinal position, so each index's column list is built
                    // in key order. A COLLATION value of 2 is stored as the column's descending
                    // flag.
                    using (SqlCeCommand indexInfo = new SqlCeCommand("SELECT INDEX_NAME,[PRIMARY_KEY],[UNIQUE],COLUMN_NAME,[COLLATION] FROM INFORMATION_SCHEMA.INDEXES WHERE TABLE_NAME=@table ORDER BY INDEX_NAME,ORDINAL_POSITION", src))
                    {
                        indexInfo.Parameters.AddWithValue("@table", table);
                        using (SqlCeDataReader reader = indexInfo.ExecuteReader())
                            while (reader.Read())
                            {
                                string indexName = reader.GetString(0);
                                List<Tuple<string, bool>> columns;
                                if (!indexCatalog.TryGetValue(indexName, out columns)) { columns = new List<Tuple<string, bool>>(); indexCatalog[indexName] = columns; }
                                columns.Add(Tuple.Create(reader.GetString(3), System.Convert.ToInt32(reader["COLLATION"], CultureInfo.InvariantCulture) == 2));
                                if (System.Convert.ToBoolean(reader["PRIMARY_KEY"], CultureInfo.InvariantCulture)) primaryIndexes.Add(indexName);
                                if (System.Convert.ToBoolean(reader["UNIQUE"], CultureInfo.InvariantCulture)) unique.Add(indexName);
                            }
                    }
                    using (SqlCeCommand select = new SqlCeCommand("SELECT * FROM " + SourceId(table), src))
                    using (SqlCeDataReader reader = select.ExecuteReader())
                    {
                        int count = reader.FieldCount;
                        string[] names = Enumerable.Range(0, count).Select(reader.GetName).ToArray();
                        Type[] types = Enumerable.Range(0, count).Select(reader.GetFieldType).ToArray();
                        // The identity column carries the primary key itself only when there is
                        // exactly one primary index and it has that one column. In any other case
                        // each primary index becomes a separate PRIMARY KEY clause.
                        bool identityPrimary = identity != null && primaryIndexes.Count == 1 && indexCatalog[primaryIndexes.Single()].Count == 1 && String.Equals(indexCatalog[primaryIndexes.Single()][0].Item1, identity.Name, StringComparison.OrdinalIgnoreCase);
                        // An identity column that is nullable or has a default is refused.
                        if (identity != null && (!required.Contains(identity.Name) || defaults.ContainsKey(identity.Name))) throw new NotSupportedException("Identity null/default contract needs explicit migration support.");
                        List<string> columns = names.Select((x, i) => identity != null && String.Equals(x, identity.Name, StringComparison.OrdinalIgnoreCase)
                            ? SqlCeIdentityTranslation.ColumnDefinition(identity, types[i], identityPrimary)
                            : TargetId(x) + " " + Kind(types[i]) + (types[i] == typeof(string) ? " COLLATE ARC6_LEGACY_TEXT_V1" : "") + (required.Contains(x) ? " NOT NULL" : "") + (defaults.ContainsKey(x) ? " DEFAULT " + DefaultValue(defaults[x]) : "")).ToList();
                        foreach (string name in primaryIndexes) if (!identityPrimary) columns.Add("PRIMARY KEY (" + String.Join(",", indexCatalog[name].Select(x => TargetId(x.Item1))) + ")");
                        using (SqliteCommand columnsCommand = dst.CreateCommand()) { columnsCommand.CommandText = "CREATE TABLE " + TargetId(table) + " (" + String.Join(",", columns) + ")"; columnsCommand.ExecuteNonQuery(); }
                        Console.WriteLine("SQLITE_PROGRESS|table=" + table + "|phase=copy|rows=0|elapsed_ms=" + tableWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                        Stopwatch copyWatch = Stopwatch.StartNew();
                        using (SqliteCommand insert = dst.CreateCommand(), proofAdd = dst.CreateCommand())
                        {
                            proofAdd.CommandText = "INSERT INTO proof.RowHashes (Digest,Remaining) VALUES (@hash,1) ON CONFLICT(Digest) DO UPDATE SET Remaining=Remaining+1";
                            proofAdd.Parameters.Add("@hash", SqliteType.Text);
                            // Values are bound by position in the reader's column order, which
                            // matches the order used in CREATE TABLE.
                            insert.CommandText = "INSERT INTO " + TargetId(table) + " VALUES (" + String.Join(",", Enumerable.Range(0, count).Select(i => "@p" + i.ToString(CultureInfo.InvariantCulture))) + ")";
                            for (int i = 0; i < count; i++) insert.Parameters.Add(new SqliteParameter("@p" + i.ToString(CultureInfo.InvariantCulture), Kind(types[i]) == "TEXT" ? SqliteType.Text : Kind(types[i]) == "BLOB" ? SqliteType.Blob : Kind(types[i]) == "REAL" ? SqliteType.Real : SqliteType.Integer));
                            SqliteTransaction tx = dst.BeginTransaction(); insert.Transaction = tx; proofAdd.Transaction = tx;
                            int batch = 0;
                            try
                            {
                                while (reader.Read())
                                {
                                    var values = new object[count];
                                    reader.GetValues(values);
                                    // The digest is taken from the raw source values before Store
                                    // converts them, so the values read back by Read must return
                                    // to the same CLR types.
                                    proofAdd.Parameters[0].Value = Digest(values);
                                    proofAdd.ExecuteNonQuery();
                                    for (int i = 0; i < count; i++) insert.Parameters[i].Value = Store(values[i]);
                                    insert.ExecuteNonQuery(); rows++; batch++;
                                    if (failAfter > 0 && rows == failAfter) throw new IOException("Conversion fault injected before publication");
                                    // Every 500 rows the batch is committed and a new transaction
                                    // is started on both commands. The commit is refused when the
                                    // staging drive has less than 268435456 bytes (256 MiB) free.
                                    if (batch == 500)
                                    {
                                        if (new DriveInfo(Path.GetPathRoot(output)).AvailableFreeSpace < 268435456L) throw new IOException("Conversion staging space reserve exhausted; no publication");
                                        tx.Commit(); tx.Dispose(); commitBatches++; tx = dst.BeginTransaction(); insert.Transaction = tx; proofAdd.Transaction = tx; batch = 0;
                                        // Progress is checked only at batch boundaries and printed
                                        // at most once every 5000 ms of table time.
                                        if (tableWatch.ElapsedMilliseconds - lastProgress >= 5000)
                                        {
                                            Console.WriteLine("SQLITE_PROGRESS|table=" + table + "|phase=copy|rows=" + rows.ToString(CultureInfo.InvariantCulture) + "|elapsed_ms=" + tableWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                                            lastProgress = tableWatch.ElapsedMilliseconds;
                                        }
                                    }
                                }
                                // The last commit covers the leftover rows even when there are
                                // none. So 1200 rows give commits=3 (500, 1000, then 200), and
                                // 1000 rows also give 3, the last one empty.
                                tx.Commit(); commitBatches++;
                            }
                            finally { tx.Dispose(); }
                        }
                        long copyMilliseconds = copyWatch.ElapsedMilliseconds;
                        copyWatch.Restart();
                        Console.WriteLine("SQLITE_PROGRESS|table=" + table + "|phase=validate|rows=0|elapsed_ms=" + tableWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                        using (SqliteTransaction tx = dst.BeginTransaction())
                        using (SqliteCommand verify = dst.CreateCommand(), subtract = dst.CreateCommand())
                        {
                            verify.Transaction = tx; subtract.Transaction = tx;
                            verify.CommandText = "SELECT * FROM " + TargetId(table);
                            // Each row read back lowers its digest count by one, and only while
                            // the count is still above zero. A row with no matching digest left
                            // updates 0 rows and throws.
                            subtract.CommandText = "UPDATE proof.RowHashes SET Remaining=Remaining-1 WHERE Digest=@hash AND Remaining>0";
                            subtract.Parameters.Add("@hash", SqliteType.Text);
                            long verified = 0;
                            using (SqliteDataReader result = verify.ExecuteReader())
                                while (result.Read())
                                {
                                    var values = new object[count];
                                    // Values are turned back into the source types with Read
                                    // before hashing, so a round trip that changes a value makes
                                    // its digest differ.
                                    for (int i = 0; i < count; i++) values[i] = Read(result.GetValue(i), types[i]);
                                    subtract.Parameters[0].Value = Digest(values);
                                    if (subtract.ExecuteNonQuery() != 1) throw new InvalidDataException("Value mismatch in table " + table);
                                    verified++;
                                    if (verified % 500 == 0 && tableWatch.ElapsedMilliseconds - lastProgress >= 5000)
                                    {
                                        Console.WriteLine("SQLITE_PROGRESS|table=" + table + "|phase=validate|rows=" + verified.ToString(CultureInfo.InvariantCulture) + "|elapsed_ms=" + tableWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                                        lastProgress = tableWatch.ElapsedMilliseconds;
                                    }
                                }
                            subtract.CommandText = "SELECT COUNT(*) FROM proof.RowHashes WHERE Remaining<>0"; subtract.Parameters.Clear();
                            // The copy passes only if the number of rows read back equals the
                            // number copied and no digest has a count left. For example, two
                            // identical source rows give Remaining 2, which must drop to exactly
                            // 0.
                            if (verified != rows || System.Convert.ToInt64(subtract.ExecuteScalar(), CultureInfo.InvariantCulture) != 0) throw new InvalidDataException("Row multiset mismatch in " + table);
                            tx.Commit();
                        }
                        validationMilliseconds = copyWatch.ElapsedMilliseconds;
                        copyWatch.Restart();
                        Console.WriteLine("SQLITE_PROGRESS|table=" + table + "|phase=indexes|rows=" + rows.ToString(CultureInfo.InvariantCulture) + "|elapsed_ms=" + tableWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                        // Secondary indexes are built only after the data is loaded and validated.
                        // Primary indexes are skipped because the table definition already holds
                        // them.
                        foreach (var index in indexCatalog)
                        {
                            if (primaryIndexes.Contains(index.Key)) continue;
                            // In a unique index, each nullable column becomes two key terms: its
                            // IS NULL flag and COALESCE(column, X''). Two NULLs then give equal
                            // keys and conflict, where SQLite would normally let them coexist. For
                            // an ascending column the result is (c IS NULL) DESC, COALESCE(c,X'')
                            // ASC, which puts NULLs first. A descending column reverses both
                            // terms.
                            using (SqliteCommand command = dst.CreateCommand()) { command.CommandText = "CREATE " + (unique.Contains(index.Key) ? "UNIQUE " : "") + "INDEX " + TargetId(AvailableIndexName(dst, index.Key, table)) + " ON " + TargetId(table) + " (" + String.Join(",", index.Value.Select(x => (unique.Contains(index.Key) && !required.Contains(x.Item1) ? "(" + TargetId(x.Item1) + (x.Item2 ? " IS NULL) ASC,COALESCE(" : " IS NULL) DESC,COALESCE(") + TargetId(x.Item1) + ",X'')" + (types[Array.FindIndex(names, name => String.Equals(name, x.Item1, StringComparison.OrdinalIgnoreCase))] == typeof(string) ? " COLLATE ARC6_LEGACY_TEXT_V1" : "") : TargetId(x.Item1)) + (x.Item2 ? " DESC" : " ASC"))) + ")"; command.ExecuteNonQuery(); }
                        }
                        // Identity handling is installed after the data and indexes are in place.
                        if (identity != null) SqlCeIdentityTranslation.Install(dst, table, names, identity);
                        indexMilliseconds = copyWatch.ElapsedMilliseconds;
                        Console.WriteLine("TABLE|" + table + "|columns=" + count.ToString(CultureInfo.InvariantCulture) + "|rows=" + rows.ToString(CultureInfo.InvariantCulture) + "|commits=" + commitBatches.ToString(CultureInfo.InvariantCulture) + "|copy_ms=" + copyMilliseconds.ToString(CultureInfo.InvariantCulture) + "|validation_ms=" + validationMilliseconds.ToString(CultureInfo.InvariantCulture) + "|indexes_ms=" + indexMilliseconds.ToString(CultureInfo.InvariantCulture) + "|elapsed_ms=" + tableWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "|typed-values=PASS|primary=" + primaryIndexes.Count.ToString(CultureInfo.InvariantCulture) + "|indexes=" + (indexCatalog.Count - primaryIndexes.Count).ToString(CultureInfo.InvariantCulture));
                    }
                }
                using (SqliteCommand command = dst.CreateCommand())
                {
                    Console.WriteLine("SQLITE_PROGRESS|table=database|phase=integrity|rows=0|elapsed_ms=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                    // integrity_check returns the single row "ok" when no problems are found. Any
                    // other first row fails the conversion.
                    command.CommandText = "PRAGMA integrity_check";
                    if (System.Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) != "ok") throw new InvalidDataException("SQLite integrity failed");
                    command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                    // With TRUNCATE, the checkpoint's first column is nonzero when it was blocked.
                    // A blocked checkpoint fails the run instead of leaving committed pages only
                    // in the WAL file.
                    using (SqliteDataReader reader = command.ExecuteReader())
                        if (!reader.Read() || reader.GetInt64(0) != 0) throw new IOException("Conversion checkpoint is busy");
                }
                Console.WriteLine("CONVERSION_COPY|PASS|tables=" + tables.Count.ToString(CultureInfo.InvariantCulture) + "|elapsed-ms=" + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "|staged batches=500|bounded-memory disk validation; schema metadata copied; collation/filter/application compatibility pending");
            }
        }
    }
}

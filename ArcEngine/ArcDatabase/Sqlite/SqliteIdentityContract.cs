/*
 * Emulates an identity column (seed, increment, range) on SQLite tables. ColumnDefinition builds a
 * column whose default is a pending marker text and whose CHECK accepts only that marker or an
 * in-range integer. Install stores the sequence in a shared state table and adds two triggers per
 * table: one replaces the marker with the next counter value after an insert, the other blocks
 * every other update of the column. Validate rebuilds each expected column definition and trigger
 * from the stored records and rejects any schema, record, trigger or row that differs. The table
 * with its identity column must exist before Install runs, because Install reads the table's
 * primary-key shape.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase.Sqlite
{
    public static class SqliteIdentityContract
    {
        /// <summary>
        /// Sequence settings for one table's identity column. Next is the value the next pending
        /// insert receives; null means the range is used up. InitialNext and KeyShape are set by
        /// Install, or by Validate from a stored record, and are written into the allocate
        /// trigger's metadata check.
        /// </summary>
        public sealed class Identity
        {
            public string Name;
            public long Seed;
            public long Increment;
            public long Minimum;
            public long Maximum;
            public long? Next;
            internal long? InitialNext;
            internal string KeyShape;
        }

        /// <summary>
        /// Shared metadata table with one row per table that has an identity column.
        /// AssertReservedNames rejects source tables that use this name.
        /// </summary>
        private const string StateTable = "__ARC6_IdentityState_v1";
        /// <summary>
        /// Default value of an identity column. An inserted row holds this text until the allocate
        /// trigger replaces it, and Validate finds identity columns by this default.
        /// </summary>
        private const string Pending = "ARC6_IDENTITY_PENDING";

        private static string Id(string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        private static string Literal(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }
        /// <summary>
        /// Invariant formatting keeps the digits and minus sign fixed. This matters because
        /// Validate and the triggers compare the generated SQL text exactly.
        /// </summary>
        private static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The match ignores case because SQLite table names are case-insensitive, so
        /// "__arc6_identitystate_v1" also conflicts.
        /// </summary>
        public static void AssertReservedNames(IEnumerable<string> tables)
        {
            if (tables.Any(name => string.Equals(name, StateTable, StringComparison.OrdinalIgnoreCase)))
                throw new NotSupportedException("Source table conflicts with reserved identity migration metadata.");
        }

        /// <summary>
        /// Only int and long sources are accepted, and an int source must declare a range that fits
        /// Int32. For a column Id with range 1..100 the CHECK reads ("Id"='ARC6_IDENTITY_PENDING'
        /// OR (typeof("Id")='integer' AND "Id"&gt;=1 AND "Id"&lt;=100)). Validate searches the
        /// table SQL for this exact text.
        /// </summary>
        public static string ColumnDefinition(Identity identity, Type type, bool singlePrimaryKey)
        {
            if (type != typeof(int) && type != typeof(long)) throw new NotSupportedException("Unsupported source identity type.");
            if (type == typeof(int) && (identity.Minimum < int.MinValue || identity.Maximum > int.MaxValue)) throw new NotSupportedException("Source identity range does not match its type.");
            string column = Id(identity.Name);
            // In SQLite, INTEGER PRIMARY KEY DESC does not make the column a rowid alias. The key
            // column can therefore briefly hold the marker text, and rows are still located
            // through rowid.
            return column + " INTEGER NOT NULL DEFAULT " + Literal(Pending) + (singlePrimaryKey ? " PRIMARY KEY DESC" : "") + " CHECK (" + column + "=" + Literal(Pending) + " OR (typeof(" + column + ")='integer' AND " + column + ">=" + Number(identity.Minimum) + " AND " + column + "<=" + Number(identity.Maximum) + "))";
        }

        /// <summary>
        /// Writes the metadata row and creates both triggers in one transaction. If the table
        /// already has a record, the primary key on TableName makes the insert fail, and disposing
        /// the uncommitted transaction undoes the table creation as well.
        /// </summary>
        public static void Install(SqliteConnection target, string table, string[] columns, Identity identity)
        {
            // Picks the first built-in row-identity name that no source column shadows. Validate
            // applies the same rule, so both build identical trigger text.
            var locator = new[] { "rowid", "_rowid_", "oid" }.FirstOrDefault(name => !columns.Contains(name, StringComparer.OrdinalIgnoreCase));
            if (locator == null) throw new NotSupportedException("Source columns hide every SQLite row identity.");
            string state = Id(StateTable);
            // The starting counter is kept so that Validate can later reject a counter that has
            // moved back past it.
            identity.InitialNext = identity.Next;
            identity.KeyShape = KeyShape(SqliteSchema.Columns(target, table, null));
            using (var transaction = target.BeginTransaction())
            using (var command = target.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "CREATE TABLE IF NOT EXISTS " + state + " (TableName TEXT NOT NULL PRIMARY KEY,ColumnName TEXT NOT NULL,SeedValue INTEGER NOT NULL,NextValue INTEGER,IncrementValue INTEGER NOT NULL,MinimumValue INTEGER NOT NULL,MaximumValue INTEGER NOT NULL,AllowedRowId INTEGER,InitialNextValue INTEGER,PrimaryKeyShape TEXT NOT NULL)";
                command.ExecuteNonQuery();
                // AllowedRowId starts as NULL, which the guard trigger treats as "no update
                // allowed". The @next value is also stored as InitialNextValue.
                command.CommandText = "INSERT INTO " + state + " VALUES (@table,@column,@seed,@next,@step,@min,@max,NULL,@next,@shape)";
                command.Parameters.AddWithValue("@table", table);
                command.Parameters.AddWithValue("@column", identity.Name);
                command.Parameters.AddWithValue("@seed", identity.Seed);
                command.Parameters.AddWithValue("@next", identity.Next.HasValue ? identity.Next.Value : (object)DBNull.Value);
                command.Parameters.AddWithValue("@step", identity.Increment);
                command.Parameters.AddWithValue("@min", identity.Minimum);
                command.Parameters.AddWithValue("@max", identity.Maximum);
                command.Parameters.AddWithValue("@shape", KeyShape(SqliteSchema.Columns(target, table, transaction)));
                command.ExecuteNonQuery();
                // The trigger batch takes no parameters, so the insert's parameters are removed
                // first.
                command.Parameters.Clear();
                command.CommandText = string.Join(";", TriggerContracts(table, locator, identity).Values) + ";";
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Encodes the primary-key columns in key order. Each name is Base64 of its UTF-8 bytes, so
        /// a '|' inside a name cannot blur the separators. For example, key (A, B) gives
        /// "QQ==|Qg==". A table with no key gives an empty string.
        /// </summary>
        private static string KeyShape(Dictionary<string, SqliteSchema.Column> columns)
        {
            return string.Join("|", columns.Values.Where(column => column.PrimaryKey > 0).OrderBy(column => column.PrimaryKey)
                .Select(column => Convert.ToBase64String(Encoding.UTF8.GetBytes(column.Name))));
        }

        /// <summary>
        /// Returns the stored CREATE text of the named object, matched case-insensitively, or null
        /// if no such object exists.
        /// </summary>
        private static string SchemaSql(SqliteConnection connection, string type, string name, SqliteTransaction transaction)
        {
            using (var command = SqliteSchema.Command(connection, transaction, "SELECT sql FROM sqlite_schema WHERE type=@type AND name=@name COLLATE NOCASE"))
            {
                command.Parameters.AddWithValue("@type", type);
                command.Parameters.AddWithValue("@name", name);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// SQLite columns can store values of any type. This rejects a metadata value whose stored
        /// type is not an integer, for example 5.0 or '5'.
        /// </summary>
        private static long Integer(SqliteDataReader reader, int ordinal)
        {
            if (reader.GetFieldType(ordinal) != typeof(long)) throw new InvalidDataException("Identity metadata requires exact integers.");
            return reader.GetInt64(ordinal);
        }
        private static bool InRange(long value, Identity identity)
        {
            return value >= identity.Minimum && value <= identity.Maximum;
        }

        /// <summary>
        /// Checks in a fixed order: find the marked identity columns, verify the exact shape of the
        /// state table, load and range-check each record, match each record to its table, column
        /// definition, triggers and stored values, and finally reject marked columns without a
        /// record and reserved-prefix triggers without a record.
        /// </summary>
        public static void Validate(SqliteConnection connection, SqliteTransaction transaction = null)
        {
            var schema = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var command = SqliteSchema.Command(connection, transaction, "SELECT name,sql FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%'"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read()) schema.Add(reader.GetString(0), reader.GetString(1));
            }
            var pending = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var name in schema.Keys) using (var command = SqliteSchema.Command(connection, transaction, "PRAGMA table_info(" + Id(name) + ")"))
                using (var reader = command.ExecuteReader()) while (reader.Read())
                    if (!reader.IsDBNull(4) && reader.GetString(4) == Literal(Pending))
                    {
                        if (pending.ContainsKey(name)) throw new InvalidDataException("Multiple pending identity defaults.");
                        pending.Add(name, reader.GetString(1));
                    }
            var triggers = new Dictionary<string, string>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Without a state table no record is checked, so any marked column found above fails
            // the coverage count below.
            if (schema.ContainsKey(StateTable))
            {
                var stateColumns = SqliteSchema.Columns(connection, StateTable, transaction);
                string[] expected = { "TableName", "ColumnName", "SeedValue", "NextValue", "IncrementValue", "MinimumValue", "MaximumValue", "AllowedRowId", "InitialNextValue", "PrimaryKeyShape" };
                if (stateColumns.Count != expected.Length) throw new InvalidDataException("Identity metadata schema differs.");
                foreach (string column in expected)
                {
                    SqliteSchema.Require(stateColumns, StateTable, column, column == "TableName" || column == "ColumnName" || column == "PrimaryKeyShape" ? "TEXT" : "INTEGER");
                    // Only NextValue, AllowedRowId and InitialNextValue may be NULL. Every other
                    // column must be NOT NULL.
                    if (stateColumns[column].NotNull != (column != "NextValue" && column != "AllowedRowId" && column != "InitialNextValue")) throw new InvalidDataException("Identity metadata null contract differs.");
                }
                if (stateColumns["TableName"].PrimaryKey != 1 || stateColumns.Values.Count(column => column.PrimaryKey > 0) != 1) throw new InvalidDataException("Identity metadata ownership key differs.");
                var records = new Dictionary<string, Identity>(StringComparer.Ordinal);
                using (var command = SqliteSchema.Command(connection, transaction, "SELECT TableName,ColumnName,SeedValue,NextValue,IncrementValue,MinimumValue,MaximumValue,AllowedRowId,InitialNextValue,PrimaryKeyShape FROM " + Id(StateTable)))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Reading a 10,001st record throws. A non-null AllowedRowId means an
                        // allocation never reached the step that clears it.
                        if (records.Count >= 10000 || !reader.IsDBNull(7)) throw new InvalidDataException("Identity metadata count/unfinished allocation invalid.");
                        Identity record = new Identity { Name = reader.GetString(1), Seed = Integer(reader, 2), Next = reader.IsDBNull(3) ? (long?)null : Integer(reader, 3), Increment = Integer(reader, 4), Minimum = Integer(reader, 5), Maximum = Integer(reader, 6), InitialNext = reader.IsDBNull(8) ? (long?)null : Integer(reader, 8), KeyShape = reader.GetString(9) };
                        if (record.Increment == 0 || record.Minimum >= record.Maximum || !InRange(record.Seed, record) || (record.Next.HasValue && !InRange(record.Next.Value, record)) || (record.InitialNext.HasValue && !InRange(record.InitialNext.Value, record))) throw new InvalidDataException("Identity metadata range is invalid.");
                        // Next is compared with InitialNext according to the direction of
                        // Increment. For example, with Increment 1 and InitialNext 50, a Next of
                        // 48 throws. A null Next, meaning exhausted, is always accepted.
                        if (record.Next.HasValue && (!record.InitialNext.HasValue || (record.Increment > 0 && record.Next.Value < record.InitialNext.Value) || (record.Increment < 0 && record.Next.Value > record.InitialNext.Value))) throw new InvalidDataException("Identity counter moved behind its retained source value.");
                        records.Add(reader.GetString(0), record);
                    }
                foreach (var pair in records)
                {
                    string tableName = pair.Key;
                    Identity identity = pair.Value;
                    string column;
                    // Each record's table must exist and its marked column must match the record's
                    // column name by ordinal comparison. The seen set also counts the matched
                    // tables for the check after the loop.
                    if (!schema.ContainsKey(tableName) || !pending.TryGetValue(tableName, out column) || column != identity.Name || !seen.Add(tableName)) throw new InvalidDataException("Identity metadata/table coverage differs.");
                    var columns = SqliteSchema.Columns(connection, tableName, transaction);
                    SqliteSchema.Column identityColumn;
                    if (!columns.TryGetValue(identity.Name, out identityColumn) || identityColumn.Type != "INTEGER" || !identityColumn.NotNull || KeyShape(columns) != identity.KeyShape) throw new InvalidDataException("Identity column/key contract differs.");
                    bool singleKey = identityColumn.PrimaryKey == 1 && columns.Values.Count(value => value.PrimaryKey > 0) == 1;
                    // typeof(long) skips the Int32 range test, so the text is rebuilt the same way
                    // whatever the source type was. The key flag must also match, because it adds
                    // PRIMARY KEY DESC.
                    if (schema[tableName].IndexOf(ColumnDefinition(identity, typeof(long), singleKey), StringComparison.Ordinal) < 0) throw new InvalidDataException("Identity default/range/allocation contract differs.");
                    string locator = new[] { "rowid", "_rowid_", "oid" }.FirstOrDefault(name => !columns.ContainsKey(name));
                    if (locator == null) throw new InvalidDataException("Identity row locator is unavailable.");
                    foreach (var contract in TriggerContracts(tableName, locator, identity))
                    {
                        string actual = SchemaSql(connection, "trigger", contract.Key, transaction);
                        // Stored trigger SQL is trimmed of whitespace and trailing semicolons,
                        // because the generated contracts end at END without a semicolon.
                        if (actual == null || actual.Trim().TrimEnd(';') != contract.Value) throw new InvalidDataException("Identity allocation/update trigger differs.");
                        triggers.Add(contract.Key, contract.Value);
                    }
                    // A leftover marker text or an out-of-range integer in any row fails
                    // validation.
                    using (var command = SqliteSchema.Command(connection, transaction, "SELECT 1 FROM " + Id(tableName) + " WHERE typeof(" + Id(identity.Name) + ")<>'integer' OR " + Id(identity.Name) + "<" + Number(identity.Minimum) + " OR " + Id(identity.Name) + ">" + Number(identity.Maximum) + " LIMIT 1"))
                        if (command.ExecuteScalar() != null) throw new InvalidDataException("Unallocated/invalid identity value persisted.");
                }
            }
            // Fewer matched records than marked columns means some identity column has no
            // metadata.
            if (seen.Count != pending.Count) throw new InvalidDataException("Retained identity metadata is missing.");
            using (var command = SqliteSchema.Command(connection, transaction, "SELECT name FROM sqlite_schema WHERE type='trigger'"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    string name = reader.GetString(0);
                    // Reserved-prefix triggers that no record accounts for are rejected even if
                    // their table is valid.
                    if (name.StartsWith("__ARC6_IdentityAllocate_", StringComparison.Ordinal) || name.StartsWith("__ARC6_IdentityGuard_", StringComparison.Ordinal))
                        if (!triggers.ContainsKey(name)) throw new InvalidDataException("Orphan identity trigger detected.");
                }
        }
        /// <summary>
        /// Accepts the Wcy table if its SQL mentions AUTOINCREMENT. Otherwise Wcy must have exactly
        /// one identity record for column Id, matched case-insensitively.
        /// </summary>
        internal static void RequireWcy(SqliteConnection connection, SqliteTransaction transaction = null)
        {
            string sql = SchemaSql(connection, "table", "Wcy", transaction);
            if (sql == null) throw new InvalidDataException("WCY identity table is missing.");
            if (sql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0) return;
            if (!SqliteSchema.Columns(connection, StateTable, transaction).ContainsKey("ColumnName")) throw new InvalidDataException("WCY identity allocation contract is missing.");
            using (var command = SqliteSchema.Command(connection, transaction, "SELECT COUNT(*) FROM " + Id(StateTable) + " WHERE TableName='Wcy' COLLATE NOCASE AND ColumnName='Id' COLLATE NOCASE"))
                if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new InvalidDataException("WCY retained identity record is missing.");
        }

        /// <summary>
        /// Returns both trigger statements, keyed by their unquoted names as they appear in
        /// sqlite_schema. Install executes them and Validate compares them, so any change in this
        /// text also changes what Validate expects.
        /// </summary>
        private static Dictionary<string, string> TriggerContracts(string table, string rowId, Identity identity)
        {
            string tableHash;
            // Trigger names use the uppercase SHA-256 hex of the table name. Every table therefore
            // gets a fixed-length name with no characters that need quoting.
            using (var hash = SHA256.Create()) tableHash = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(table))).Replace("-", "");
            string state = Id(StateTable), column = Id(identity.Name), quotedTable = Id(table), literalTable = Literal(table), literalRow = Id(rowId);
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Runs only for rows inserted with the marker. It aborts if the metadata no longer
            // matches or NextValue is NULL. It then sets AllowedRowId to the new row so the guard
            // lets the write through, writes NextValue into the row, advances the counter and
            // clears AllowedRowId. With Increment 1 and Maximum 10, NextValue 9 becomes 10, while
            // NextValue 10 (greater than 10-1) becomes NULL after being handed out.
            result.Add("__ARC6_IdentityAllocate_" + tableHash, ("CREATE TRIGGER " + Id("__ARC6_IdentityAllocate_" + tableHash) + " AFTER INSERT ON " + quotedTable + " WHEN NEW." + column + "=" + Literal(Pending) + " BEGIN SELECT RAISE(ABORT,'Identity metadata differs') WHERE NOT EXISTS (SELECT 1 FROM " + state + " WHERE TableName=" + literalTable + " AND ColumnName=" + Literal(identity.Name) + " AND SeedValue=" + Number(identity.Seed) + " AND IncrementValue=" + Number(identity.Increment) + " AND MinimumValue=" + Number(identity.Minimum) + " AND MaximumValue=" + Number(identity.Maximum) + " AND InitialNextValue IS " + (identity.InitialNext.HasValue ? Number(identity.InitialNext.Value) : "NULL") + " AND PrimaryKeyShape=" + Literal(identity.KeyShape) + ");SELECT RAISE(ABORT,'Identity sequence exhausted or missing') WHERE (SELECT NextValue FROM " + state + " WHERE TableName=" + literalTable + ") IS NULL;UPDATE " + state + " SET AllowedRowId=NEW." + literalRow + " WHERE TableName=" + literalTable + ";UPDATE " + quotedTable + " SET " + column + "=(SELECT NextValue FROM " + state + " WHERE TableName=" + literalTable + ") WHERE " + literalRow + "=NEW." + literalRow + ";UPDATE " + state + " SET NextValue=CASE WHEN IncrementValue>0 AND NextValue>MaximumValue-IncrementValue THEN NULL WHEN IncrementValue<0 AND NextValue<MinimumValue-IncrementValue THEN NULL ELSE NextValue+IncrementValue END,AllowedRowId=NULL WHERE TableName=" + literalTable + ";END;").TrimEnd(';'));
            // When AllowedRowId is NULL, "NULL IS NOT x" is true, so every update of the column
            // aborts except the one the allocate trigger permits for its own row.
            result.Add("__ARC6_IdentityGuard_" + tableHash, ("CREATE TRIGGER " + Id("__ARC6_IdentityGuard_" + tableHash) + " BEFORE UPDATE OF " + column + " ON " + quotedTable + " WHEN (SELECT AllowedRowId FROM " + state + " WHERE TableName=" + literalTable + ") IS NOT OLD." + literalRow + " BEGIN SELECT RAISE(ABORT,'Identity column cannot be updated');END;").TrimEnd(';'));
            return result;
        }
    }
}

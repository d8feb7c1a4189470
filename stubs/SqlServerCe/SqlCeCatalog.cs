// Part of the stand-in for System.Data.SqlServerCe (Microsoft SQL Server Compact 4.0); see
// SqlCeConnection.cs. Builds the SQL CE catalog views from the SQLite file's own schema: TABLES,
// COLUMNS (with the AUTOINC_* identity columns), TABLE_CONSTRAINTS and INDEXES (COLLATION 1
// ascending, 2 descending).
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeCatalog
    {
        internal static void Build(SqliteConnection connection)
        {
            Execute(connection, "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA", null);
            // These catalog tables carry fewer columns than SQL CE's INFORMATION_SCHEMA views,
            // which also report values such as TABLE_CATALOG and CHARACTER_MAXIMUM_LENGTH. They
            // are also a snapshot written once by Build, so later schema changes don't appear in
            // them, whereas SQL CE's views always reflect the current schema.
            Execute(connection, "CREATE TABLE INFORMATION_SCHEMA.TABLES (TABLE_NAME nvarchar, TABLE_TYPE nvarchar);" +
                "CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME nvarchar, COLUMN_NAME nvarchar, ORDINAL_POSITION int, IS_NULLABLE nvarchar, COLUMN_DEFAULT nvarchar, DATA_TYPE nvarchar, " +
                "AUTOINC_SEED bigint, AUTOINC_INCREMENT bigint, AUTOINC_MIN bigint, AUTOINC_MAX bigint, AUTOINC_NEXT bigint);" +
                "CREATE TABLE INFORMATION_SCHEMA.TABLE_CONSTRAINTS (TABLE_NAME nvarchar, CONSTRAINT_NAME nvarchar, CONSTRAINT_TYPE nvarchar);" +
                "CREATE TABLE INFORMATION_SCHEMA.INDEXES (TABLE_NAME nvarchar, INDEX_NAME nvarchar, PRIMARY_KEY bit, [UNIQUE] bit, COLUMN_NAME nvarchar, ORDINAL_POSITION int, [COLLATION] int)", null);
            List<KeyValuePair<string, string>> tables = new List<KeyValuePair<string, string>>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name, sql FROM main.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) tables.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1)));
            }
            foreach (KeyValuePair<string, string> table in tables) AddTable(connection, table.Key, table.Value);
        }

        private static void AddTable(SqliteConnection connection, string table, string sql)
        {
            Execute(connection, "INSERT INTO INFORMATION_SCHEMA.TABLES VALUES (@t,'TABLE')", new object[] { table });
            List<string[]> columns = new List<string[]>();
            List<string> keys = new List<string>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT cid, name, type, [notnull], dflt_value, pk FROM pragma_table_info(@t) ORDER BY cid";
                command.Parameters.AddWithValue("@t", table);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        columns.Add(new[] { reader.GetInt64(0).ToString(), reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2), reader.GetInt64(3).ToString(), reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetInt64(5).ToString() });
                        if (reader.GetInt64(5) > 0) keys.Add(reader.GetString(1));
                    }
            }
            // Only an INTEGER PRIMARY KEY AUTOINCREMENT column is an identity: it allocates upward
            // from 1 and its next value follows sqlite_sequence.
            string identity = keys.Count == 1 && sql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0 && columns.Exists(c => c[1] == keys[0] && string.Equals(c[2], "INTEGER", StringComparison.OrdinalIgnoreCase)) ? keys[0] : null;
            long next = 1;
            if (identity != null)
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT seq FROM main.sqlite_sequence WHERE name=@t";
                    command.Parameters.AddWithValue("@t", table);
                    object seq = command.ExecuteScalar();
                    if (seq != null && seq != DBNull.Value) next = Convert.ToInt64(seq) + 1;
                }
            foreach (string[] column in columns)
            {
                bool isIdentity = column[1] == identity;
                // A rowid key column never holds NULL, though SQLite does not mark it NOT NULL.
                bool required = column[3] == "1" || isIdentity;
                // The seed and increment are always 1 here, whereas SQL CE reports the
                // IDENTITY(seed, increment) the column was declared with. DATA_TYPE holds SQLite's
                // declared type text as written, rather than a SQL CE type name.
                Execute(connection, "INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES (@t,@c,@o,@n,@d,@y,@seed,@inc,@min,@max,@next)",
                    new object[] { table, column[1], long.Parse(column[0]) + 1, required ? "NO" : "YES", column[4], column[2],
                        isIdentity ? (object)1L : null, isIdentity ? (object)1L : null, isIdentity ? (object)1L : null, isIdentity ? (object)long.MaxValue : null, isIdentity ? (object)next : null });
            }
            bool keyIndexed = false;
            List<string[]> indexes = new List<string[]>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name, [unique], origin FROM pragma_index_list(@t)";
                command.Parameters.AddWithValue("@t", table);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) indexes.Add(new[] { reader.GetString(0), reader.GetInt64(1).ToString(), reader.GetString(2) });
            }
            foreach (string[] index in indexes)
            {
                bool primary = index[2] == "pk";
                keyIndexed |= primary;
                // SQLite's own names for key and unique indexes are reserved; SQL CE names them PK_/UQ_.
                string reported = !index[0].StartsWith("sqlite_autoindex_", StringComparison.OrdinalIgnoreCase) ? index[0] : (primary ? "PK_" : "UQ_") + table + "_" + index[0].Substring(index[0].LastIndexOf('_') + 1);
                if (primary || index[2] == "u") Execute(connection, "INSERT INTO INFORMATION_SCHEMA.TABLE_CONSTRAINTS VALUES (@t,@n,@k)", new object[] { table, reported, primary ? "PRIMARY KEY" : "UNIQUE" });
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT seqno, name, [desc] FROM pragma_index_xinfo(@i) WHERE key=1 ORDER BY seqno";
                    command.Parameters.AddWithValue("@i", index[0]);
                    List<object[]> rows = new List<object[]>();
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read()) rows.Add(new object[] { table, reported, primary, index[1] == "1", reader.GetString(1), reader.GetInt64(0) + 1, reader.GetInt64(2) == 1 ? 2 : 1 });
                    foreach (object[] row in rows) Execute(connection, "INSERT INTO INFORMATION_SCHEMA.INDEXES VALUES (@t,@i,@p,@u,@c,@o,@s)", row);
                }
            }
            // A rowid key (INTEGER PRIMARY KEY) has no index of its own in SQLite; SQL CE lists one.
            if (keys.Count != 0 && !keyIndexed)
            {
                string name = "PK_" + table;
                Execute(connection, "INSERT INTO INFORMATION_SCHEMA.TABLE_CONSTRAINTS VALUES (@t,@n,'PRIMARY KEY')", new object[] { table, name });
                for (int i = 0; i < keys.Count; i++)
                    Execute(connection, "INSERT INTO INFORMATION_SCHEMA.INDEXES VALUES (@t,@i,1,1,@c,@o,1)", new object[] { table, name, keys[i], (long)(i + 1) });
            }
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT DISTINCT id FROM pragma_foreign_key_list(@t)";
                command.Parameters.AddWithValue("@t", table);
                List<long> foreign = new List<long>();
                using (SqliteDataReader reader = command.ExecuteReader()) while (reader.Read()) foreign.Add(reader.GetInt64(0));
                // Foreign keys are named FK_table_id from SQLite's numeric id, unlike SQL CE,
                // which reports the constraint name given in the schema.
                foreach (long id in foreign) Execute(connection, "INSERT INTO INFORMATION_SCHEMA.TABLE_CONSTRAINTS VALUES (@t,@n,'FOREIGN KEY')", new object[] { table, "FK_" + table + "_" + id });
            }
        }

        /// <summary>
        /// Runs one statement; the values bind in order to the parameters named in the text.
        /// </summary>
        private static void Execute(SqliteConnection connection, string text, object[] values)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = text;
                if (values != null)
                {
                    int position = 0;
                    foreach (System.Text.RegularExpressions.Match name in System.Text.RegularExpressions.Regex.Matches(text, "@[a-z]+"))
                    {
                        command.Parameters.AddWithValue(name.Value, values[position] ?? DBNull.Value);
                        position++;
                    }
                }
                command.ExecuteNonQuery();
            }
        }
    }
}

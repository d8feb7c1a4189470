// Stand-in for System.Data.SqlServerCe.SqlCeConnection (Microsoft SQL Server Compact 4.0), which no
// package source serves here. Only the members the SQL CE to SQLite conversion worker calls
// exist. A stand-in ".sdf" is a SQLite file whose column declarations use SQL CE type names
// (nvarchar, int, bigint, bit, datetime, uniqueidentifier, numeric, float, image ...); an identity
// column is declared "INTEGER PRIMARY KEY AUTOINCREMENT". On Open the SQL CE catalog views the
// worker reads (INFORMATION_SCHEMA.TABLES, COLUMNS, TABLE_CONSTRAINTS, INDEXES) are built from the
// file's own schema in an attached in-memory database.
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        private readonly string connectionString;
        internal SqliteConnection Inner { get; private set; }

        public SqlCeConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Opens the file named by "Data Source"; "File Mode" = "Read Only" opens it read-only. The
        /// other SQL CE keys (temp directory, size cap, password) have no SQLite counterpart and are
        /// not applied. A missing file is an error, as with SQL CE.
        /// </summary>
        public void Open()
        {
            DbConnectionStringBuilder source = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object file, mode;
            if (!source.TryGetValue("Data Source", out file) || string.IsNullOrEmpty(Convert.ToString(file))) throw new ArgumentException("Data Source is required.");
            if (!System.IO.File.Exists(Convert.ToString(file))) throw new System.IO.FileNotFoundException("The database file cannot be found.", Convert.ToString(file));
            bool readOnly = source.TryGetValue("File Mode", out mode) && string.Equals(Convert.ToString(mode), "Read Only", StringComparison.OrdinalIgnoreCase);
            SqliteConnectionStringBuilder target = new SqliteConnectionStringBuilder { DataSource = Convert.ToString(file), Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, Pooling = false };
            Inner = new SqliteConnection(target.ToString());
            Inner.Open();
            SqlCeCatalog.Build(Inner);
        }

        /// <summary>
        /// The database properties SQL CE reports. A stand-in file carries no locale or case
        /// options, so it reports the SQL CE defaults for a database created without them.
        /// </summary>
        public List<KeyValuePair<string, string>> GetDatabaseInfo()
        {
            if (Inner == null) throw new InvalidOperationException("The connection is not open.");
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Locale Identifier", "1033"),
                new KeyValuePair<string, string>("Case Sensitive", "False")
            };
        }

        public void Dispose()
        {
            if (Inner != null) { Inner.Dispose(); Inner = null; }
        }
    }
}

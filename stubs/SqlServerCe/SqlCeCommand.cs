// Stand-in for System.Data.SqlServerCe.SqlCeCommand (Microsoft SQL Server Compact 4.0); see
// SqlCeConnection.cs. Runs the command text on the stand-in's SQLite connection, where bracket
// quoting and the INFORMATION_SCHEMA catalog work as the worker's queries expect.
using System;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand inner;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            if (connection.Inner == null) throw new InvalidOperationException("The connection is not open.");
            inner = connection.Inner.CreateCommand();
            inner.CommandText = commandText;
        }

        public SqliteParameterCollection Parameters { get { return inner.Parameters; } }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(inner.ExecuteReader());
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
}

// Stand-in for System.Data.SqlServerCe.SqlCeDataReader (Microsoft SQL Server Compact 4.0); see
// SqlCeConnection.cs. Field types follow the SQL CE type names the columns are declared with, and
// values are returned as those CLR types, as SQL CE does.
using System;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        public int FieldCount { get { return inner.FieldCount; } }
        public object this[int ordinal] { get { return GetValue(ordinal); } }
        public object this[string name] { get { return GetValue(inner.GetOrdinal(name)); } }

        public bool Read() { return inner.Read(); }
        public string GetName(int ordinal) { return inner.GetName(ordinal); }
        public bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
        public string GetString(int ordinal) { return inner.GetString(ordinal); }

        /// <summary>
        /// The CLR type of the declared SQL CE column type; an undeclared column (a computed
        /// expression) reports SQLite's own storage type.
        /// </summary>
        public Type GetFieldType(int ordinal)
        {
            string declared = (inner.GetDataTypeName(ordinal) ?? "").ToLowerInvariant();
            int paren = declared.IndexOf('(');
            if (paren >= 0) declared = declared.Substring(0, paren);
            switch (declared.Trim())
            {
                case "nvarchar": case "nchar": case "ntext": case "varchar": case "char": case "text": return typeof(string);
                case "datetime": return typeof(DateTime);
                case "uniqueidentifier": return typeof(Guid);
                case "bit": return typeof(bool);
                case "tinyint": return typeof(byte);
                case "smallint": return typeof(short);
                case "int": return typeof(int);
                case "bigint": case "integer": return typeof(long);
                case "numeric": case "decimal": case "money": return typeof(decimal);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "image": case "varbinary": case "binary": case "rowversion": case "blob": return typeof(byte[]);
                default: return inner.GetFieldType(ordinal);
            }
        }

        public object GetValue(int ordinal)
        {
            if (inner.IsDBNull(ordinal)) return DBNull.Value;
            Type type = GetFieldType(ordinal);
            if (type == typeof(string)) return inner.GetString(ordinal);
            if (type == typeof(DateTime)) return inner.GetDateTime(ordinal);
            if (type == typeof(Guid)) return inner.GetGuid(ordinal);
            if (type == typeof(bool)) return inner.GetBoolean(ordinal);
            if (type == typeof(byte)) return inner.GetByte(ordinal);
            if (type == typeof(short)) return inner.GetInt16(ordinal);
            if (type == typeof(int)) return inner.GetInt32(ordinal);
            if (type == typeof(long)) return inner.GetInt64(ordinal);
            if (type == typeof(decimal)) return inner.GetDecimal(ordinal);
            if (type == typeof(double)) return inner.GetDouble(ordinal);
            if (type == typeof(float)) return inner.GetFloat(ordinal);
            return inner.GetValue(ordinal);
        }

        public int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, inner.FieldCount);
            for (int i = 0; i < count; i++) values[i] = GetValue(i);
            return count;
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
}

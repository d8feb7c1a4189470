using System.Data.Common;
using Microsoft.Data.Sqlite;
using ArcEngine.ArcDatabase.Sqlite;

namespace ArcEngine.ArcObjs.ArcUtils
{
    /// <summary>The Dx SkimDb column is an INTEGER SNR decibel value.
    /// It is not a timestamp.</summary>
    public static class DxSnrSchema
    {
        public static void Ensure(SqliteConnection connection)
            => Ensure(connection, null);

        internal static void Ensure(SqliteConnection connection,
            SqliteTransaction transaction)
            => SqliteSchema.Require(SqliteSchema.Columns(connection, "Dx", transaction),
                "Dx", "SkimDb", "INTEGER");
    }
}

/*
 * Requires, through SqliteSchema.Require, that the Dx table's Spotter column be typed TEXT,
 * reading the column list inside the optional transaction; the public overload passes no
 * transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using ArcEngine.ArcDatabase.Sqlite;

namespace ArcEngine.ArcObjs.ArcUtils
{
    /// <summary>New Spotter values must be complete callsigns, including suffixes,
    /// without short+suffix fallback.</summary>
    public static class DxSpotterSchema
    {
        public const int StorageSpotterLength = 33;
        public static void EnsureWidth(SqliteConnection connection)
            => EnsureWidth(connection, null);

        internal static void EnsureWidth(SqliteConnection connection,
            SqliteTransaction transaction)
            => SqliteSchema.Require(SqliteSchema.Columns(connection, "Dx", transaction),
                "Dx", "Spotter", "TEXT");
    }
}

/*
 * Adds columns to the Dx table of a SQLite database and never drops or renames any. Each public
 * entry point opens its own transaction on the connection and commits once. If a step throws,
 * disposing the uncommitted transaction rolls back everything done so far. EnsureForWrite runs the
 * spotter-width, SNR, column and history-index steps together in one transaction.
 */
using System;
using System.Data.Common;
using ArcEngine.ArcDatabase.Sqlite;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcObjs.ArcUtils
{
    /// <summary>Additive DX table schema updates.</summary>
    public static class DxContractSchema
    {
        /// <summary>Adds the nullable TXOffset column.</summary>
        public static void EnsureTXOffset(SqliteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                SqliteSchema.AddNullable(connection, transaction, "Dx", "TXOffset", "INTEGER");
                transaction.Commit();
            }
        }

        /// <summary>Adds missing DX columns, including the TXOffset column.</summary>
        public static void Ensure(SqliteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                Ensure(connection, transaction);
                transaction.Commit();
            }
        }

        /// <summary>Applies all additive DX schema updates in one transaction.</summary>
        public static void EnsureForWrite(SqliteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                // All four steps share this transaction, so the single commit applies all of them,
                // and a failure in any step leaves none committed.
                DxSpotterSchema.EnsureWidth(connection, transaction);
                DxSnrSchema.Ensure(connection, transaction);
                Ensure(connection, transaction);
                DxHistoryIndex.Ensure(connection, transaction);
                transaction.Commit();
            }
        }

        private static void Ensure(SqliteConnection connection, SqliteTransaction tx)
        {
            // The column map is read once, inside the transaction, so the checks below see the
            // table as it was before this method added anything.
            var columns = SqliteSchema.Columns(connection, "Dx", tx);
            // A table with neither section column is rejected before any change is made, so the
            // copy below always has a source column.
            if (!columns.ContainsKey("ArrlSec") && !columns.ContainsKey("ArrlSection"))
            {
                throw new InvalidOperationException("DX section column is missing.");
            }

            foreach (var name in new[] { "ArrlSec", "ArrlSection" })
            {
                if (!columns.ContainsKey(name))
                {
                    SqliteSchema.AddNullable(connection, tx, "Dx", name, "TEXT");
                    // The new column is filled from its twin; for example, a table with only
                    // ArrlSection gains ArrlSec holding the same value in every row.
                    SqliteSchema.Execute(connection, tx, "UPDATE Dx SET " + SqliteSchema.Quote(name) + "=" + SqliteSchema.Quote(name == "ArrlSec" ? "ArrlSection" : "ArrlSec"));
                }
                else
                {
                    // An existing section column is not added again; it is passed to
                    // SqliteSchema.Require with the expected TEXT type.
                    SqliteSchema.Require(columns, "Dx", name, "TEXT");
                }
            }

            // TXOffset is also in this list, so Ensure covers the column that EnsureTXOffset adds
            // on its own.
            foreach (var name in new[] { "Foc", "SkimDupe", "SkimUnknown", "SkimValid", "SkimQsy", "SkimBusted", "Atno", "BndMode", "Buddy", "SkimCtyCnt", "TXOffset", "Id" })
            {
                SqliteSchema.AddNullable(connection, tx, "Dx", name, "INTEGER");
            }

            SqliteSchema.AddNullable(connection, tx, "Dx", "SkimFreqQsy", "REAL");
            SqliteSchema.AddNullable(connection, tx, "Dx", "DupeKey", "TEXT");
        }
    }

    /// <summary>Ensures the DX history index inside the caller's transaction.</summary>
    public static class DxHistoryIndex
    {
        public static void Ensure(SqliteConnection connection, SqliteTransaction transaction)
        {
            // The index is on Dts and is built in the caller's transaction, so it commits or rolls
            // back together with the caller's other changes.
            SqliteStore.EnsureHistoryIndexInTransaction(connection, "Dx", "Dts", transaction);
        }
    }
}

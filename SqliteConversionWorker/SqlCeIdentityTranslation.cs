/*
 * Reads the identity (auto-increment) column of one SQL Server Compact table from
 * INFORMATION_SCHEMA.COLUMNS and checks that its seed, step and range are consistent. The result
 * is a SqliteIdentityContract.Identity that callers pass back to the forwarding methods here to
 * build a SQLite column definition and install it on the target table. Reading must come first,
 * since the other methods only take the identity Read produced.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Globalization;
using System.Xml.Serialization;
using ArcEngine.ArcDatabase.Sqlite;
using Microsoft.Data.Sqlite;

internal static class SqlCeIdentityTranslation
{
    /// <summary>
    /// Returns null when the table has no column with AUTOINC_SEED set. At most one such row is
    /// accepted.
    /// </summary>
    internal static SqliteIdentityContract.Identity Read(SqlCeConnection source, string table)
    {
        SqliteIdentityContract.Identity found = null;
        using (var command = new SqlCeCommand(
            "SELECT COLUMN_NAME,AUTOINC_SEED,AUTOINC_INCREMENT,AUTOINC_MIN,AUTOINC_MAX,AUTOINC_NEXT " +
            "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@table AND AUTOINC_SEED IS NOT NULL",
            source))
        {
            command.Parameters.AddWithValue("@table", table);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A second identity row aborts the read instead of keeping the first or the
                    // last.
                    if (found != null) throw new NotSupportedException(
                        "Multiple identities in one source table.");
                    found = new SqliteIdentityContract.Identity
                    {
                        Name = reader.GetString(0),
                        Seed = Convert.ToInt64(reader[1], CultureInfo.InvariantCulture),
                        Increment = Convert.ToInt64(reader[2], CultureInfo.InvariantCulture),
                        Minimum = Convert.ToInt64(reader[3], CultureInfo.InvariantCulture),
                        Maximum = Convert.ToInt64(reader[4], CultureInfo.InvariantCulture)
                    };
                    // Rejects a zero step, an empty or inverted range, and a seed outside the
                    // range; for example seed 0 with minimum 1 and maximum 100 fails here.
                    if (found.Increment == 0 || found.Minimum >= found.Maximum ||
                        found.Seed < found.Minimum || found.Seed > found.Maximum)
                        throw new NotSupportedException("Invalid source identity range.");
                    // A null AUTOINC_NEXT leaves Next unassigned.
                    if (!reader.IsDBNull(5))
                    {
                        decimal next = Convert.ToDecimal(reader[5], CultureInfo.InvariantCulture);
                        // The counter is read as decimal so a fractional value can be detected and
                        // refused before the cast to long.
                        if (next != decimal.Truncate(next)) throw new NotSupportedException(
                            "Non-integral source identity counter.");
                        // A counter inside the range becomes Next. A counter past the far end is
                        // not an error and leaves Next unassigned (step 1, range 1..100, next
                        // 101). A counter before the start fails (step 1, next 0).
                        if (next >= found.Minimum && next <= found.Maximum)
                            found.Next = (long)next;
                        else if ((found.Increment > 0 && next < found.Minimum) ||
                                 (found.Increment < 0 && next > found.Maximum))
                            throw new NotSupportedException(
                                "Source identity counter is outside its allocation direction.");
                    }
                }
            }
        }
        return found;
    }

    /// <summary>
    /// These three methods pass their arguments straight to SqliteIdentityContract.
    /// </summary>
    internal static void AssertReservedNames(IEnumerable<string> tables) { SqliteIdentityContract.AssertReservedNames(tables); }
    internal static string ColumnDefinition(SqliteIdentityContract.Identity identity, Type type, bool primary)
    {
        return SqliteIdentityContract.ColumnDefinition(identity, type, primary);
    }
    internal static void Install(SqliteConnection target, string table, string[] columns, SqliteIdentityContract.Identity identity)
    {
        SqliteIdentityContract.Install(target, table, columns, identity);
    }
}

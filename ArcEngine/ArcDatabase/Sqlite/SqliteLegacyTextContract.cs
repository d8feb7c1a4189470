using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase.Sqlite
{
    /// <summary>
    /// Text comparison of databases converted from SQL CE. The converter records the source
    /// locale and case sensitivity in __ARC6_TextComparison_v1 and declares converted text
    /// columns COLLATE ARC6_LEGACY_TEXT_V1; every connection to such a file registers that
    /// collation from the recorded settings. Databases created here have no metadata table and
    /// use NOCASE keys.
    /// </summary>
    public static class SqliteLegacyTextContract
    {
        public const string CollationName = "ARC6_LEGACY_TEXT_V1";
        private const string MetadataTable = "__ARC6_TextComparison_v1";
        private static readonly char[] PaddingChars = { ' ' };

        /// <summary>
        /// Strings whose pairwise order is recorded as the comparer digest: case, accents, kana,
        /// width, punctuation and trailing spaces.
        /// </summary>
        private static readonly string[] Probes =
        {
            "", " ", "a", "A", "a ", "ab", "aB", "AB", "b", "B", "z", "Z", "0", "9", "-", "_", "/",
            "W1AW", "w1aw", "W1AW/P", "W1AW-1", "e", "\u00e9", "\u00c9", "\u00e8", "o", "\u00f6",
            "\u00d6", "oe", "ss", "\u00df", "i", "I", "\u0131", "\u0130", "\u30a2", "\u30e2",
            "\u3042", "\uff21", "\uff41", "\u00e5", "\u00e6", "ae", "ch", "c", "d", "ll", "l",
            "\u0414", "\u0434", "\u03a9", "\u03c9"
        };

        /// <summary>
        /// Writes the comparison metadata into a new database and registers the collation on the
        /// connection; it must run before any CREATE TABLE that names ARC6_LEGACY_TEXT_V1.
        /// </summary>
        public static void Install(SqliteConnection connection, int lcid, bool caseSensitive)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            var comparer = new LegacyComparer(lcid, caseSensitive);
            if (HasMetadata(connection, null))
            {
                throw new InvalidOperationException("Legacy text comparison metadata already exists.");
            }
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "CREATE TABLE " + Quote(MetadataTable)
                    + " (Lcid INTEGER NOT NULL, CaseSensitive INTEGER NOT NULL, ComparerDigest TEXT NOT NULL)";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO " + Quote(MetadataTable)
                    + " (Lcid, CaseSensitive, ComparerDigest) VALUES (@lcid, @case, @digest)";
                command.Parameters.AddWithValue("@lcid", lcid);
                command.Parameters.AddWithValue("@case", caseSensitive ? 1L : 0L);
                command.Parameters.AddWithValue("@digest", comparer.Digest());
                command.ExecuteNonQuery();
                transaction.Commit();
            }
            connection.CreateCollation(CollationName, comparer.Compare);
        }

        /// <summary>
        /// Registers the recorded collation on a read-only connection. A file without metadata
        /// gets nothing registered.
        /// </summary>
        public static void Configure(SqliteConnection connection)
        {
            Register(connection);
        }

        /// <summary>
        /// Registers the recorded collation on a writable connection. When this runtime orders
        /// text differently from the one that built the indexes (another machine or culture data
        /// version), the indexes on the collation are rebuilt and the new digest recorded, so
        /// later writes and integrity checks see indexes ordered by the comparer in use.
        /// </summary>
        public static void ConfigureForWrite(SqliteConnection connection)
        {
            string recorded;
            var comparer = Register(connection, out recorded);
            if (comparer == null)
            {
                return;
            }
            var digest = comparer.Digest();
            if (string.Equals(recorded, digest, StringComparison.Ordinal))
            {
                return;
            }
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "REINDEX " + CollationName;
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE " + Quote(MetadataTable) + " SET ComparerDigest=@digest";
                command.Parameters.AddWithValue("@digest", digest);
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        /// <summary>
        /// The collation used for callsign and filter-name keys: the legacy one in a converted
        /// database, NOCASE otherwise.
        /// </summary>
        public static string KeyCollation(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            return HasMetadata(connection, transaction) ? CollationName : "NOCASE";
        }

        private static void Register(SqliteConnection connection)
        {
            string recorded;
            Register(connection, out recorded);
        }

        private static LegacyComparer Register(SqliteConnection connection, out string digest)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            digest = null;
            if (!HasMetadata(connection, null))
            {
                return null;
            }
            long lcid = 0, caseSensitive = 0;
            int rows = 0;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Lcid, CaseSensitive, ComparerDigest FROM " + Quote(MetadataTable);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows++;
                        if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(2)
                            || reader.GetFieldType(0) != typeof(long) || reader.GetFieldType(1) != typeof(long))
                        {
                            throw new InvalidDataException("Legacy text comparison metadata is invalid.");
                        }
                        lcid = reader.GetInt64(0);
                        caseSensitive = reader.GetInt64(1);
                        digest = reader.GetString(2);
                    }
                }
            }
            // Exactly one record, with a 0/1 flag and an LCID in range, is accepted.
            if (rows != 1 || (caseSensitive != 0 && caseSensitive != 1) || lcid <= 0 || lcid > int.MaxValue)
            {
                throw new InvalidDataException("Legacy text comparison metadata is invalid.");
            }
            var comparer = new LegacyComparer((int)lcid, caseSensitive == 1);
            connection.CreateCollation(CollationName, comparer.Compare);
            return comparer;
        }

        private static bool HasMetadata(SqliteConnection connection, SqliteTransaction transaction)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT COUNT(*) FROM sqlite_schema WHERE type='table' AND name=@name";
                command.Parameters.AddWithValue("@name", MetadataTable);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// SQL CE text rules: the source locale's ordering, kana type and width ignored, case
        /// ignored unless the source was case sensitive, and trailing spaces not significant.
        /// </summary>
        private sealed class LegacyComparer
        {
            private readonly CompareInfo compareInfo;
            private readonly CompareOptions options;

            internal LegacyComparer(int lcid, bool caseSensitive)
            {
                try
                {
                    compareInfo = CompareInfo.GetCompareInfo(lcid);
                }
                catch (ArgumentException exception)
                {
                    throw new NotSupportedException("Legacy text locale " + lcid.ToString(CultureInfo.InvariantCulture)
                        + " is not available on this system.", exception);
                }
                options = CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth
                    | (caseSensitive ? CompareOptions.None : CompareOptions.IgnoreCase);
            }

            internal int Compare(string left, string right)
            {
                if (ReferenceEquals(left, right))
                {
                    return 0;
                }
                if (left == null)
                {
                    return -1;
                }
                if (right == null)
                {
                    return 1;
                }
                return compareInfo.Compare(left.TrimEnd(PaddingChars), right.TrimEnd(PaddingChars), options);
            }

            internal string Digest()
            {
                var signs = new StringBuilder(Probes.Length * Probes.Length);
                foreach (var left in Probes)
                {
                    foreach (var right in Probes)
                    {
                        int result = Compare(left, right);
                        signs.Append(result < 0 ? '<' : result > 0 ? '>' : '=');
                    }
                }
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(signs.ToString()));
                    var text = new StringBuilder(hash.Length * 2);
                    foreach (var b in hash)
                    {
                        text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                    }
                    return text.ToString();
                }
            }
        }
    }
}

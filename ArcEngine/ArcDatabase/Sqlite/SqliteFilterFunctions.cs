using System;
using System.Data;
using System.Globalization;
using ArcEngine.ArcCmds.Dx;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcDatabase.Sqlite
{
    /// <summary>
    /// Registers the SQL functions and the collation that DxHistoryFilterSql emits, so a history
    /// filter run in SQLite compares, trims and matches text the way the DataTable filter of the
    /// same expression does in memory.
    /// </summary>
    internal static class SqliteFilterFunctions
    {
        private static readonly char[] PaddingChars = { (char)0x20, (char)0x3000 };

        /// <summary>
        /// ARC_DATE turns a stored round-trip date text into its tick count; it is deterministic
        /// because the history indexes are built on it.
        /// </summary>
        internal static void ConfigureDates(SqliteConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            connection.CreateFunction<object, object>("ARC_DATE", DateTicks, true);
        }

        /// <summary>
        /// Registers ARC_DATE and the filter functions. Text comparison follows the schema table's
        /// Locale and CaseSensitive settings, as DataTable.Select does.
        /// </summary>
        internal static void Configure(SqliteConnection connection, DataTable schema)
        {
            if (connection == null || schema == null)
            {
                throw new ArgumentNullException();
            }
            ConfigureDates(connection);
            var compare = new FilterComparison(schema);
            connection.CreateCollation("ARC_FILTER", compare.Compare);
            connection.CreateFunction<object, object, object>("ARC_LIKE", compare.Like, true);
            connection.CreateFunction<object, object>("ARC_TRIM", Trim, true);
            connection.CreateFunction<object, object>("ARC_LEN", Length, true);
            connection.CreateFunction<object, object, object, object>("ARC_SUBSTRING", Substring, true);
            connection.CreateFunction<object, object, object>("ARC_BEACON", Beacon, true);
            connection.CreateFunction<object, object, object>("ARC_CONVERT", ConvertValue, true);
        }

        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }

        private static object DateTicks(object value)
        {
            if (IsNull(value))
            {
                return null;
            }
            // A value that is already an integer is taken as a tick count.
            if (value is long)
            {
                return value;
            }
            var text = value as string;
            if (text == null)
            {
                throw new FormatException("Stored date value is not text.");
            }
            return DateTime.ParseExact(text, "O", CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind).Ticks;
        }

        private static string Text(object value, string function)
        {
            var text = value as string;
            if (text == null)
            {
                throw new FormatException(function + " requires a string argument.");
            }
            return text;
        }

        private static object Trim(object value)
        {
            // DataColumn TRIM removes every kind of Unicode white space at both ends.
            return IsNull(value) ? null : Text(value, "TRIM").Trim();
        }

        private static object Length(object value)
        {
            // Trailing spaces are counted, as DataColumn LEN does.
            return IsNull(value) ? null : (object)(long)Text(value, "LEN").Length;
        }

        private static object Substring(object value, object start, object length)
        {
            if (IsNull(value) || IsNull(start) || IsNull(length))
            {
                return null;
            }
            var text = Text(value, "SUBSTRING");
            // The start is 1-based; a start past the end gives NULL and a length past the end is
            // cut to the rest of the text.
            int index = Convert.ToInt32(start, CultureInfo.InvariantCulture) - 1;
            int count = Convert.ToInt32(length, CultureInfo.InvariantCulture);
            if (index < 0)
            {
                throw new FormatException("SUBSTRING index is out of range.");
            }
            if (count < 0)
            {
                throw new FormatException("SUBSTRING length is out of range.");
            }
            if (count == 0)
            {
                return "";
            }
            if (index > text.Length)
            {
                return null;
            }
            if (index + count > text.Length)
            {
                count = text.Length - index;
            }
            return text.Substring(index, count);
        }

        private static object ConvertValue(object value, object type)
        {
            // CONVERT(value, 'System.Type') changes the value to the named type, as DataColumn
            // CONVERT does; NULL stays NULL.
            return IsNull(value) ? null : Convert.ChangeType(value, Type.GetType(Text(type, "CONVERT"), true), CultureInfo.InvariantCulture);
        }

        private static object Beacon(object call, object comment)
        {
            return BeaconSpotPolicy.IsBeacon(IsNull(call) ? null : Convert.ToString(call, CultureInfo.InvariantCulture),
                IsNull(comment) ? null : Convert.ToString(comment, CultureInfo.InvariantCulture)) ? 1L : 0L;
        }

        /// <summary>
        /// String comparison and LIKE matching of a DataTable: trailing spaces are ignored, and
        /// a case-insensitive table also ignores kana type and width.
        /// </summary>
        private sealed class FilterComparison
        {
            private readonly CompareInfo compareInfo;
            private readonly CompareOptions options;

            internal FilterComparison(DataTable schema)
            {
                compareInfo = schema.Locale.CompareInfo;
                options = schema.CaseSensitive ? CompareOptions.None
                    : CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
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

            /// <summary>
            /// DataColumn LIKE: * or % only at the start and/or end, [x] quotes one character.
            /// Returns 1 or 0, or NULL when either side is NULL.
            /// </summary>
            internal object Like(object value, object pattern)
            {
                if (IsNull(value) || IsNull(pattern))
                {
                    return null;
                }
                var text = Text(value, "LIKE").TrimEnd(PaddingChars);
                var source = Text(pattern, "LIKE");
                var constant = new System.Text.StringBuilder(source.Length);
                int stars = 0;
                int index = 0;
                while (index < source.Length)
                {
                    char c = source[index];
                    if (c == '*' || c == '%')
                    {
                        while (index < source.Length && (source[index] == '*' || source[index] == '%'))
                        {
                            index++;
                        }
                        // A wildcard may only lead or end the pattern.
                        if ((index < source.Length && constant.Length > 0) || stars >= 2)
                        {
                            throw new FormatException("Invalid LIKE pattern: " + source);
                        }
                        stars++;
                    }
                    else if (c == '[')
                    {
                        if (index + 2 >= source.Length || source[index + 2] != ']')
                        {
                            throw new FormatException("Invalid LIKE pattern: " + source);
                        }
                        constant.Append(source[index + 1]);
                        index += 3;
                    }
                    else
                    {
                        constant.Append(c);
                        index++;
                    }
                }
                var part = constant.ToString();
                bool match;
                if (stars == 0)
                {
                    match = Compare(text, part) == 0;
                }
                else if (part.Length == 0)
                {
                    match = true;
                }
                else
                {
                    bool leading = source[0] == '*' || source[0] == '%';
                    bool trailing = source[source.Length - 1] == '*' || source[source.Length - 1] == '%';
                    if (leading && trailing)
                    {
                        match = compareInfo.IndexOf(text, part, options) >= 0;
                    }
                    else if (leading)
                    {
                        match = compareInfo.IsSuffix(text, part.TrimEnd(PaddingChars), options);
                    }
                    else
                    {
                        match = compareInfo.IndexOf(text, part, options) == 0;
                    }
                }
                return match ? 1L : 0L;
            }
        }
    }
}

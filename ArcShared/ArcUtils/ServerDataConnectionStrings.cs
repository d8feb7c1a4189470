/*
 * Checks database connection strings and rewrites their file location so an instance opens only
 * its own database. Bind handles the two .sdf files and changes nothing for a legacy layout.
 * BindSqlite handles the two .sqlite files for either layout, and also forces fixed settings after
 * ValidateSqlite has checked them. In both, the data source, resolved against the installation
 * folder, must name the expected file either beside the installation or in the instance database
 * folder; the rewritten string then points at the instance database folder.
 */
using System;
using System.Data.Common;
using System.IO;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Validates the restricted database locations accepted by ARC6.
    /// ProgramData installations are rebound to their instance database folder;
    /// legacy installations keep their connection unchanged.
    /// External paths are rejected.
    /// </summary>
    public static class ServerDataConnectionStrings
    {
        /// <summary>
        /// Only the two known .sdf names are accepted. Relative sources resolve against the
        /// installation folder, not the current directory. With an installation at C:\ARC6, "Data
        /// Source=ArClusterDb.sdf" resolves to C:\ARC6\ArClusterDb.sdf, matches the sibling path,
        /// and for instance W1AW under C:\ProgramData becomes
        /// C:\ProgramData\AR-Cluster\Instances\W1AW\Database\ArClusterDb.sdf.
        /// </summary>
        public static string Bind(string connectionString, ServerDataPaths paths, string fileName)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            // A legacy layout returns the caller's string untouched, without any checks.
            if (!paths.UsesProgramData) return connectionString;
            if (fileName != "ArClusterDb.sdf" && fileName != "ArClusterLocalDb.sdf")
                throw new ArgumentException("Unexpected ARC6 database name.", "fileName");

            // The builder matches keys case-insensitively, so "data source" is found as well. A
            // null string parses as empty and then fails the Data Source check.
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            object value;
            if (!builder.TryGetValue("Data Source", out value) || value == null || string.IsNullOrWhiteSpace(value.ToString()))
                throw new InvalidDataException("ARC6 database connection has no Data Source.");

            var dataSource = value.ToString();
            // Sources beginning with two backslashes, which covers UNC and device forms, are
            // refused before any resolution.
            if (dataSource.StartsWith(@"\\", StringComparison.Ordinal) || dataSource.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                dataSource.StartsWith(@"\\.\", StringComparison.Ordinal))
                throw new InvalidDataException("Network or device database paths cannot be migrated automatically.");

            var resolved = Path.GetFullPath(Path.IsPathRooted(dataSource) ? dataSource : Path.Combine(paths.InstallRoot, dataSource));
            var sibling = Path.Combine(paths.InstallRoot, fileName);
            var instance = Path.Combine(paths.DatabaseRoot, fileName);
            // Accepting the instance path as well as the sibling makes the call repeatable: a
            // string rewritten by an earlier call resolves to the instance path and passes again.
            if (!string.Equals(resolved, sibling, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(resolved, instance, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ARC6 database path is external or names the wrong file: " + dataSource);

            // Only Data Source changes; every other setting in the string is kept.
            builder["Data Source"] = instance;

            return builder.ConnectionString;
        }

        /// <summary>
        /// Accepts only a plain local .sqlite file with a small set of settings. The source may not
        /// be a UNC path or a file: URI, may not contain "|", and must end in .sqlite; any unknown
        /// key is refused. Absent keys pass; present ones must hold Mode ReadWrite, Cache Private
        /// or Default, Pooling false, Foreign Keys true and Default Timeout 5. Non-boolean or
        /// non-numeric text in those keys throws from Convert rather than InvalidDataException.
        /// </summary>
        public static void ValidateSqlite(string connectionString)
        {
            var builder = SqliteBuilder(connectionString);
            // An empty "Data Source=" value reads as an empty string and is refused by the blank
            // check.
            var dataSource = Convert.ToString(builder["Data Source"]);
            if (string.IsNullOrWhiteSpace(dataSource) ||
                dataSource.StartsWith(@"\\", StringComparison.Ordinal) ||
                dataSource.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                dataSource.Contains("|") ||
                !string.Equals(Path.GetExtension(dataSource), ".sqlite", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A local SQLite .sqlite database file is required; legacy databases require installer conversion.");
            foreach (string key in builder.Keys)
            {
                if (!key.Equals("Data Source", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("Mode", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("Cache", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("Pooling", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("Default Timeout", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("Foreign Keys", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unsupported SQLite connection setting: " + key);
            }
            if (builder.ContainsKey("Mode") &&
                !Convert.ToString(builder["Mode"]).Equals("ReadWrite", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Operational databases require ReadWrite mode.");
            if (builder.ContainsKey("Cache") &&
                !Convert.ToString(builder["Cache"]).Equals("Private", StringComparison.OrdinalIgnoreCase) &&
                !Convert.ToString(builder["Cache"]).Equals("Default", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Operational databases require private cache mode.");
            if (builder.ContainsKey("Pooling") && Convert.ToBoolean(builder["Pooling"]))
                throw new InvalidDataException("Database connection pooling must be disabled.");
            if (builder.ContainsKey("Foreign Keys") && !Convert.ToBoolean(builder["Foreign Keys"]))
                throw new InvalidDataException("Foreign key enforcement must remain enabled.");
            if (builder.ContainsKey("Default Timeout") && Convert.ToInt32(builder["Default Timeout"]) != 5)
                throw new InvalidDataException("Operational database timeout must be five seconds.");
        }

        /// <summary>
        /// Unlike Bind, this also runs for the legacy layout, where DatabaseRoot is the
        /// installation folder and the sibling and instance paths coincide. After validation and
        /// the path check, all five allowed settings are written with their required values, so a
        /// string that omitted them comes back with every one set.
        /// </summary>
        public static string BindSqlite(string connectionString, ServerDataPaths paths, string fileName)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (fileName != "ArClusterDb.sqlite" && fileName != "ArClusterLocalDb.sqlite")
                throw new ArgumentException("Unexpected SQLite role filename.", "fileName");
            ValidateSqlite(connectionString);
            var builder = SqliteBuilder(connectionString);
            var dataSource = Convert.ToString(builder["Data Source"]);
            // Relative sources resolve against the installation folder, as in Bind.
            var resolved = Path.GetFullPath(Path.IsPathRooted(dataSource) ? dataSource : Path.Combine(paths.InstallRoot, dataSource));
            var sibling = Path.Combine(paths.InstallRoot, fileName);
            var instance = Path.Combine(paths.DatabaseRoot, fileName);
            if (!string.Equals(resolved, sibling, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(resolved, instance, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SQLite database must belong to this instance and its selected role.");
            builder["Data Source"] = instance;
            builder["Mode"] = "ReadWrite";
            builder["Pooling"] = false;
            builder["Cache"] = "Private";
            builder["Default Timeout"] = 5;
            builder["Foreign Keys"] = true;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Parses the string and accepts "DataSource" as a spelling of "Data Source", renaming it
        /// so later lookups use one key: "DataSource=a.sqlite" becomes "Data Source=a.sqlite". When
        /// both spellings are present, DataSource stays, and ValidateSqlite refuses it as an
        /// unsupported setting.
        /// </summary>
        private static DbConnectionStringBuilder SqliteBuilder(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            if (!builder.ContainsKey("Data Source") && builder.ContainsKey("DataSource"))
            {
                var value = builder["DataSource"];
                builder.Remove("DataSource");
                builder["Data Source"] = value;
            }
            if (!builder.ContainsKey("Data Source"))
                throw new InvalidDataException("Database Data Source is required.");
            return builder;
        }
    }
}

/*
 * Keeps the SQLite store within its retention limits and its expected schema. Two purge routines
 * delete WWV and Wcy rows older than a configured number of days. WcySchema creates or verifies
 * the Wcy table, guarded by a unique index over ARC_DATE(ReportDts). UserProfileSchema checks the
 * User table, then has SavedDxFilterStore convert and verify the saved-filter table before that
 * store serves per-owner list, save, resolve, delete and purge. Every SavedDxFilterStore database
 * step runs under the one static Gate lock and opens its own connection.
 */
namespace ArcEngine.ArcDatabase
{
    using ArcEngine.ArcDatabase.Sqlite;
    using ArcEngine.ArcServerConfig;
    using ArcShared.ArcUtils;
    using log4net;
    using Microsoft.Data.Sqlite;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Holds only a static logger and the WWV retention pass, so it never needs an instance.
    /// </summary>
    public sealed class WwvMaintenance
    {
        /// <summary>
        /// Reflection on the running method yields WwvMaintenance, so log lines are filed under
        /// this class's logger name.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // Purge of aged DB data
        internal static void Purge(ArcServerCfg arcServerCfg)
        {
            // Any failure, including failure to open the database, is logged as a warning and
            // swallowed, so the caller continues and aged rows simply stay until the next pass.
            try
            {
                // The connection is disposed when the block exits, including when DeleteBefore
                // throws.
                using (var db = SqliteStore.Open(arcServerCfg.Configuration.DbConnect))
                {
                    // The timer wraps only the delete, so the logged time excludes opening the
                    // connection.
                    PrecisionTimer pt = new PrecisionTimer();
                    pt.Start();
                    // The cutoff is now minus DbDaysToKeep days in UTC: with 30 it is thirty days
                    // back, and with 0 it is the current instant; rows are matched on the Dts
                    // column.
                    SqliteRetention.DeleteBefore(
                        db,
                        "WWV",
                        DateTime.UtcNow.AddDays(-arcServerCfg.Caches.Wwv.DbDaysToKeep),
                        "Dts");
                    // Stopped before logging so building and writing the message is not counted.
                    pt.Stop();
                    // The timer's string form is prefixed to the message, and the line is written
                    // only when the delete returned without throwing.
                    WwvMaintenance._log.Info(pt + "WWV database trimmed to " + arcServerCfg.Caches.Wwv.DbDaysToKeep + " days(s)");
                }
            }
            catch (Exception exception)
            {
                // Only the exception message is logged, not its stack trace.
                WwvMaintenance._log.Warn("Purge exception - " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Same retention pattern as the WWV pass, but untimed and silent on success.
    /// </summary>
    internal static class WcyMaintenance
    {
        /// <summary>
        /// Logger keyed by the type directly rather than through reflection.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(WcyMaintenance));
        /// <summary>
        /// Deletes Wcy rows older than Caches.Wcy.DbDaysToKeep days before the current UTC time;
        /// errors are logged as warnings and not rethrown.
        /// </summary>
        internal static void Purge(ArcEngine.ArcServerConfig.ArcServerCfg config)
        {
            try
            {
                using (var db = ArcEngine.ArcDatabase.Sqlite.SqliteStore.Open(config.Configuration.DbConnect))
                {
                    // Age is judged by ReportDts, not ReceivedDts; for example, a report dated 40
                    // days back but received yesterday is removed under a 30-day setting.
                    ArcEngine.ArcDatabase.Sqlite.SqliteRetention.DeleteBefore(db, "Wcy", System.DateTime.UtcNow.AddDays(-config.Caches.Wcy.DbDaysToKeep), "ReportDts");
                }
            }
            catch (System.Exception exception) { Log.Warn("WCY purge exception - " + exception.Message); }
        }
    }

    /// <summary>Migration-owned WCY schema with an explicit immutable report-date uniqueness guard.</summary>
    public static class WcySchema
    {
        /// <summary>Creates and verifies the compatible WCY table and indexes.</summary>
        /// <param name="connectionString">Open SQLite connection string.</param>
        public static void Ensure(string connectionString)
        {
            // A null, empty or whitespace connection string makes this a silent no-op: nothing is
            // created or checked.
            if (string.IsNullOrWhiteSpace(connectionString)) return;
            using var db = SqliteStore.Open(connectionString);
            // Creation, checks and index work share one transaction, so any throw below disposes
            // it uncommitted and rolls back a table created here.
            using var tx = db.BeginTransaction();
            // An empty column map means the table does not exist yet.
            var columns = SqliteSchema.Columns(db, "Wcy", tx);
            if (columns.Count == 0)
            {   // Fresh database, however reached, receives the complete current contract in the transaction.
                SqliteSchema.Execute(db, tx, "CREATE TABLE Wcy (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,ReportDts TEXT NOT NULL,ReceivedDts TEXT NOT NULL,Sfi INTEGER NOT NULL,A INTEGER NOT NULL,K INTEGER NOT NULL,ExpectedK INTEGER NOT NULL,R INTEGER NOT NULL,SolarActivity TEXT NOT NULL,GeomagneticField TEXT NOT NULL,Aurora TEXT NOT NULL,Spotter TEXT NOT NULL,SpotterNode TEXT NOT NULL,Route TEXT NULL)");
                // Re-read so the checks below validate the table that was actually created rather
                // than trusting the CREATE text.
                columns = SqliteSchema.Columns(db, "Wcy", tx);
            }
            // Existing and new tables alike are checked against the declared types the CREATE
            // statement uses; extra columns are not examined.
            foreach (var name in new[] { "Id", "Sfi", "A", "K", "ExpectedK", "R" })
                SqliteSchema.Require(columns, "Wcy", name, "INTEGER");
            foreach (var name in new[] { "ReportDts", "ReceivedDts", "SolarActivity", "GeomagneticField", "Aurora", "Spotter", "SpotterNode", "Route" })
                SqliteSchema.Require(columns, "Wcy", name, "TEXT");
            // A PrimaryKey value of 1 means Id is the first and sole expected key column.
            if (columns["Id"].PrimaryKey != 1)
                throw new InvalidOperationException("WCY identity primary key is missing.");
            // Both identity checks run before any index is added, inside the same transaction.
            SqliteIdentityContract.Validate(db, tx);
            SqliteIdentityContract.RequireWcy(db, tx);
            // Existing databases are compared against this exact text, so changing its quoting or
            // spacing makes every previously created index look incompatible.
            const string sql = "CREATE UNIQUE INDEX \"UX_ARC6_Wcy_ReportDts_Ticks\" ON \"Wcy\" (ARC_DATE(\"ReportDts\"))";
            // sqlite_schema keeps each index's CREATE statement text, which is what is read back
            // here.
            using var indexes = SqliteSchema.Command(db, tx, "SELECT sql FROM sqlite_schema WHERE name='UX_ARC6_Wcy_ReportDts_Ticks' AND type='index'");
            var existing = indexes.ExecuteScalar();
            // Three outcomes: absent, so it is created; present with ordinally equal text, so it
            // is left alone; or present with other text, so the method throws and the transaction
            // rolls back.
            if (existing == null) SqliteSchema.Execute(db, tx, sql);
            else if (!string.Equals(Convert.ToString(existing), sql, StringComparison.Ordinal))
                throw new InvalidOperationException("WCY report-date uniqueness index is incompatible.");
            // Joins the same transaction so the history index commits or rolls back with
            // everything else.
            SqliteStore.EnsureHistoryIndexInTransaction(db, "Wcy", "ReportDts", tx);
            // The only commit point; all earlier exits throw, apart from the early return on an
            // empty string.
            tx.Commit();
        }
    }

    /// <summary>Exact User-profile schema verifier; creation and additive compatibility belong to startup migrations.</summary>
    public static class UserProfileSchema
    {
        /// <summary>Verifies the compatible User and nested saved-filter schemas.</summary>
        /// <param name="connectionString">Open SQLite connection string.</param>
        public static void Ensure(string connectionString)
        {
            // Blank connection strings are ignored, skipping the filter steps as well.
            if (string.IsNullOrWhiteSpace(connectionString)) return;
            // Takes the same Gate as SavedDxFilterStore; Monitor locks are reentrant, so the two
            // nested calls below, which lock Gate again on this thread, proceed without deadlock.
            lock (SavedDxFilterStore.Gate)
            {
                // This connection is closed before the filter steps, which open their own.
                using (var db = SqliteStore.Open(connectionString))
                {
                    using var columns = db.CreateCommand();
                    // Required columns are tracked case-insensitively and removed as they are
                    // found; any left over mean the table or a column is absent.
                    var missing = new HashSet<string>(new[] { "Call", "Configuration", "Dts" }, StringComparer.OrdinalIgnoreCase);
                    // table_info returns one row per column, with the name in field 1 and the
                    // declared type in field 2; a missing table returns no rows, so all three stay
                    // missing.
                    columns.CommandText = "PRAGMA table_info('User')";
                    using (var reader = columns.ExecuteReader())
                        while (reader.Read())
                        {
                            var name = reader.GetString(1);
                            if (missing.Contains(name))
                            {
                                // A required column whose declared type is not TEXT, in any letter
                                // case, fails immediately.
                                if (!string.Equals(reader.GetString(2), "TEXT", StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException("Incompatible user profile column: " + name + ".");
                                missing.Remove(name);
                            }
                        }
                    // Only the three listed columns are required; others are allowed.
                    if (missing.Count != 0) throw new InvalidOperationException("User profile columns are missing.");
                }
                // Conversion must come before verification, because Ensure rejects the BINARY key
                // collation that PrepareConvertedIndex rebuilds.
                SavedDxFilterStore.PrepareConvertedIndex(connectionString);
                SavedDxFilterStore.Ensure(connectionString);
            }
        }
    }

    /// <summary>Validates and manipulates owner-scoped DX filter records inside the User database.</summary>
    internal sealed class SavedDxFilterStore
    {
        /// <summary>
        /// Caps both the number of saved names per owner and the highest accepted list number.
        /// </summary>
        internal const int Limit = 50;
        /// <summary>
        /// Each instance keeps only the connection string; every operation opens and disposes its
        /// own connection.
        /// </summary>
        private readonly string connectionString;
        internal SavedDxFilterStore(string connectionString) { this.connectionString = connectionString; }
        /// <summary>
        /// Trims only spaces, not tabs, then collapses space runs, so "  My   DX  " becomes "My
        /// DX"; a tab survives and fails the character check.
        /// </summary>
        internal static string Name(string input)
        {
            var name = Regex.Replace((input ?? "").Trim(' '), " +", " ");
            if (name.Length == 0) throw new FormatException("A filter name is required.");
            if (name.Length > 25 || !Regex.IsMatch(name, @"\A[A-Za-z0-9 _-]+\z"))
                throw new FormatException("Filter names must be 1-25 characters: letters, digits, spaces, hyphens or underscores.");
            // All-digit names are refused so that "3" can only mean a list position in Resolve.
            if (Regex.IsMatch(name, @"\A[0-9]+\z")) throw new FormatException("A filter name cannot contain only digits; numbers select entries from LIST DX FILTERS.");
            return name;
        }
        /// <summary>
        /// Rejects null, empty or invalid callsigns, and returns the uppercase form that every
        /// query uses as the owner value.
        /// </summary>
        internal static string Owner(string call)
        {
            if (string.IsNullOrEmpty(call) || !UtilsCallsign.IsValidCallOrTelnetUserCall(call)) throw new FormatException("A valid logged-in callsign is required.");
            return call.ToUpperInvariant();
        }
        /// <summary>
        /// Creates the table and index only when the table is absent, then verifies strictly in all
        /// cases; an incompatible existing table throws.
        /// </summary>
        internal static void Ensure(string connectionString)
        {
            lock (Gate)
            {
                using (var db = SqliteStore.Open(connectionString))
                {
                    using (var exists = Command("SELECT COUNT(*) FROM sqlite_schema WHERE type='table' AND name='SavedDxFilter'", db))
                        if (Convert.ToInt32(exists.ExecuteScalar()) == 0)
                        {   // A new table is the only permitted lazy schema creation; any existing incompatible table fails closed.
                            using var tx = db.BeginTransaction();
                            Execute(db, tx, "CREATE TABLE [SavedDxFilter] ([Id] TEXT NOT NULL PRIMARY KEY CHECK(length(Id)=32), [OwnerCall] TEXT NOT NULL COLLATE NOCASE CHECK(length(OwnerCall)<=28), [Name] TEXT NOT NULL CHECK(length(Name)<=25), [NameKey] TEXT NOT NULL COLLATE NOCASE CHECK(length(NameKey)<=25), [FilterExpression] TEXT NOT NULL, [CreatedUtc] TEXT NOT NULL, [UpdatedUtc] TEXT NOT NULL)");
                            Execute(db, tx, "CREATE UNIQUE INDEX [UX_SavedDxFilter_Owner_Name] ON [SavedDxFilter] ([OwnerCall] COLLATE NOCASE, [NameKey] COLLATE NOCASE)");
                            tx.Commit();
                        }
                    // Every column in this set must be declared TEXT and NOT NULL.
                    var missing = new HashSet<string>(new[] { "Id", "OwnerCall", "Name", "NameKey", "FilterExpression", "CreatedUtc", "UpdatedUtc" }, StringComparer.OrdinalIgnoreCase);
                    var primaryKeys = 0;
                    using (var info = Command("PRAGMA table_info('SavedDxFilter')", db))
                        using (var reader = info.ExecuteReader())
                            while (reader.Read())
                            {
                                var name = reader.GetString(1);
                                // Field 5 of table_info is the column's position in the primary
                                // key, 0 meaning not part of it.
                                if (reader.GetInt32(5) != 0)
                                {
                                    primaryKeys++;
                                    // Only Id at key position 1 is allowed, so a composite key or
                                    // a key on another column fails here.
                                    if (name != "Id" || reader.GetInt32(5) != 1) throw new InvalidOperationException("Saved DX filter primary key is incompatible.");
                                }
                                if (missing.Contains(name))
                                {
                                    // Field 3 is the not-null flag, and it must equal 1.
                                    if (!string.Equals(reader.GetString(2), "TEXT", StringComparison.OrdinalIgnoreCase) || reader.GetInt32(3) != 1)
                                        throw new InvalidOperationException("Incompatible saved DX filter column: " + name + ".");
                                    missing.Remove(name);
                                }
                            }
                    // Exactly one key column is required, so a table without a primary key also
                    // fails.
                    if (missing.Count != 0 || primaryKeys != 1) throw new InvalidOperationException("Saved DX filter columns or primary key are missing.");
                    bool indexed = false;
                    using (var index = Command("PRAGMA index_list('SavedDxFilter')", db))
                        using (var reader = index.ExecuteReader())
                            while (reader.Read()) if (reader.GetString(1) == "UX_SavedDxFilter_Owner_Name") indexed = reader.GetInt32(2) == 1;
                    var keyColumns = new List<string>();
                    // index_xinfo lists key and auxiliary columns; only rows with field 5 equal to
                    // 1 are key columns, read in index order.
                    using (var xinfo = Command("PRAGMA index_xinfo('UX_SavedDxFilter_Owner_Name')", db))
                        using (var reader = xinfo.ExecuteReader())
                            while (reader.Read())
                                if (reader.GetInt32(5) == 1)
                                {
                                    // A negative column id marks a rowid or expression column.
                                    // BINARY is rejected here although PrepareConvertedIndex
                                    // accepts it, which is why that method must run first.
                                    if (reader.GetInt32(1) < 0 || (reader.GetString(4) != "NOCASE" && reader.GetString(4) != "ARC6_LEGACY_TEXT_V1"))
                                        throw new InvalidOperationException("Saved DX filter key collation is incompatible.");
                                    keyColumns.Add(reader.GetString(2));
                                }
                    // Column order matters: OwnerCall must come first and NameKey second.
                    if (!indexed || keyColumns.Count != 2 || keyColumns[0] != "OwnerCall" || keyColumns[1] != "NameKey") throw new InvalidOperationException("Saved DX filter uniqueness index is missing or incompatible.");
                }
            }
        }
        /// <summary>Converts only pure-ASCII, non-colliding index keys; rejects unknown collations before data access.</summary>
        internal static void PrepareConvertedIndex(string connectionString)
        {
            lock (Gate)
            {
                using var db = SqliteStore.Open(connectionString);
                bool indexed = false, unique = false;
                using (var index = Command("PRAGMA index_list('SavedDxFilter')", db))
                    using (var reader = index.ExecuteReader())
                        while (reader.Read())
                            if (reader.GetString(1) == "UX_SavedDxFilter_Owner_Name")
                            {
                                indexed = true;
                                unique = reader.GetInt32(2) == 1;
                            }
                // No index means nothing to convert; Ensure then handles a missing table or index.
                if (!indexed) return;
                var keyColumns = new List<string>();
                bool convertible = false;
                using (var xinfo = Command("PRAGMA index_xinfo('UX_SavedDxFilter_Owner_Name')", db))
                    using (var reader = xinfo.ExecuteReader())
                        while (reader.Read())
                            if (reader.GetInt32(5) == 1)
                            {
                                // Any collation outside the three known names throws before a
                                // single data row is read.
                                if (reader.GetInt32(1) < 0 || (reader.GetString(4) != "BINARY" && reader.GetString(4) != "NOCASE" && reader.GetString(4) != "ARC6_LEGACY_TEXT_V1"))
                                    throw new InvalidOperationException("Unsupported converted saved-filter key.");
                                keyColumns.Add(reader.GetString(2));
                                // One BINARY key column is enough to trigger the rebuild.
                                convertible |= reader.GetString(4) == "BINARY";
                            }
                // The index must be unique and keyed on OwnerCall then NameKey even when no
                // rebuild follows.
                if (!unique || keyColumns.Count != 2 || keyColumns[0] != "OwnerCall" || keyColumns[1] != "NameKey")
                    throw new InvalidOperationException("Incompatible converted saved-filter index.");
                if (!convertible) return;   // Ordinary compatible startup must not rebuild indexes or rescan every row.
                // Scan, collision check, drop and recreate share one transaction, so a failure
                // leaves the original index in place.
                using var tx = db.BeginTransaction();
                using (var scan = Command("SELECT OwnerCall,NameKey FROM SavedDxFilter", db, tx))
                    using (var reader = scan.ExecuteReader())
                        while (reader.Read())
                            for (int i = 0; i < 2; i++)
                            {
                                // Both key values of every row are scanned; any character above
                                // 127 stops the conversion, since SQLite's NOCASE folds only ASCII
                                // letters.
                                var value = reader.GetString(i);
                                for (int j = 0; j < value.Length; j++)
                                    if (value[j] > 127) throw new InvalidOperationException("Non-ASCII saved-filter keys require explicit migration review.");
                            }
                // Command rewrites COLLATE NOCASE to the connection's key collation. Rows such as
                // ("K1ABC","WORK") and ("k1abc","Work") coexist under BINARY but would break the
                // new index, so the method reports them with a clear message instead of letting
                // CREATE fail.
                using (var collision = Command("SELECT 1 FROM SavedDxFilter GROUP BY OwnerCall COLLATE NOCASE,NameKey COLLATE NOCASE HAVING COUNT(*)>1 LIMIT 1", db, tx))
                    if (collision.ExecuteScalar() != null) throw new InvalidOperationException("Converted saved-filter keys collide under callsign/name case rules.");
                Execute(db, tx, "DROP INDEX [UX_SavedDxFilter_Owner_Name]");
                // The COLLATE NOCASE here is also rewritten by Command, so the rebuilt index uses
                // whatever KeyCollation returns for this connection.
                Execute(db, tx, "CREATE UNIQUE INDEX [UX_SavedDxFilter_Owner_Name] ON [SavedDxFilter] ([OwnerCall] COLLATE NOCASE,[NameKey] COLLATE NOCASE)");
                tx.Commit();
            }
        }
        /// <summary>
        /// Validates the caller before taking the lock and returns that owner's filters as freshly
        /// read rows.
        /// </summary>
        internal List<SavedDxFilter> List(string call)
        {
            string owner = Owner(call);
            lock (Gate)
            {
                using (var db = SqliteStore.Open(connectionString))
                {
                    using (var cmd = Command("SELECT [Id],[Name],[NameKey],[FilterExpression],[CreatedUtc],[UpdatedUtc] FROM [SavedDxFilter] WHERE [OwnerCall]=@owner COLLATE NOCASE", db))
                    {
                        // The owner value is the uppercased callsign, and the comparison uses the
                        // rewritten case-insensitive collation.
                        cmd.Parameters.AddWithValue("@owner", SqliteStore.StoreValue(owner));
                        var rows = new List<SavedDxFilter>();
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read()) rows.Add(new SavedDxFilter { Id = reader.GetString(0), Name = reader.GetString(1), Key = reader.GetString(2), Expression = reader.GetString(3), CreatedUtc = (DateTime)SqliteStore.ReadValue(reader.GetValue(4), typeof(DateTime)), UpdatedUtc = (DateTime)SqliteStore.ReadValue(reader.GetValue(5), typeof(DateTime)) });
                        // Ordinal key comparison preserves the prior deterministic non-folded ordering contract.
                        rows.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));
                        return rows;
                    }
                }
            }
        }
        /// <summary>
        /// Creates or overwrites one named filter for a caller; returns true when an existing name
        /// was replaced and false when a new row was inserted.
        /// </summary>
        internal bool Save(string call, string input, string expression)
        {
            // The key is the uppercased cleaned name: input " my  dx" gives name "my dx" and key
            // "MY DX".
            string owner = Owner(call), name = Name(input), key = name.ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(expression)) throw new FormatException("No DX filter is set. Use SET DX FILTER before saving a named filter.");
            if (expression.Length > ArcCaches.FilterPreparation.MaxFilterLength) throw new FormatException("Filter exceeds the 16,384 character limit.");
            lock (Gate)
            {
                using (var db = SqliteStore.Open(connectionString))
                {
                    // The profile check, count, lookup and write share one transaction under Gate,
                    // so two saves cannot both pass the limit check.
                    using var tx = db.BeginTransaction();
                    // A filter can be saved only after the owner's User row exists.
                    using (var profile = Command("SELECT COUNT(*) FROM [User] WHERE [Call]=@owner COLLATE NOCASE", db, tx))
                    {
                        profile.Parameters.AddWithValue("@owner", SqliteStore.StoreValue(owner));
                        if (Convert.ToInt32(profile.ExecuteScalar()) == 0) throw new InvalidOperationException("User profile has not been saved.");
                    }
                    int count;
                    using (var cmd = Command("SELECT COUNT(*) FROM [SavedDxFilter] WHERE [OwnerCall]=@owner COLLATE NOCASE", db, tx))
                    { cmd.Parameters.AddWithValue("@owner", SqliteStore.StoreValue(owner)); count = Convert.ToInt32(cmd.ExecuteScalar()); }
                    string existing = null;
                    using (var cmd = Command("SELECT [Id] FROM [SavedDxFilter] WHERE [OwnerCall]=@owner COLLATE NOCASE AND [NameKey]=@key COLLATE NOCASE", db, tx))
                    { AddKey(cmd, owner, key); existing = cmd.ExecuteScalar() as string; }
                    bool replace = existing != null;
                    // The limit applies only to new names: at 50 filters, saving an existing name
                    // still updates it, while a new name throws.
                    if (!replace && count >= Limit) throw new FormatException("You already have 50 saved DX filters. Delete one before saving a new name.");
                    // The update keeps Id and CreatedUtc but rewrites Name, so a change of letter
                    // case in the display name is stored.
                    using (var cmd = Command(replace
                        ? "UPDATE [SavedDxFilter] SET [Name]=@name,[FilterExpression]=@expression,[UpdatedUtc]=@now WHERE [OwnerCall]=@owner COLLATE NOCASE AND [NameKey]=@key COLLATE NOCASE"
                        : "INSERT INTO [SavedDxFilter] ([Id],[OwnerCall],[Name],[NameKey],[FilterExpression],[CreatedUtc],[UpdatedUtc]) VALUES (@id,@owner,@name,@key,@expression,@now,@now)", db, tx))
                    {
                        AddKey(cmd, owner, key);
                        cmd.Parameters.AddWithValue("@name", SqliteStore.StoreValue(name));
                        cmd.Parameters.AddWithValue("@expression", SqliteStore.StoreValue(expression));
                        cmd.Parameters.AddWithValue("@now", SqliteStore.StoreValue(DateTime.UtcNow));
                        // The "N" format gives 32 hex digits, which satisfies the table's
                        // CHECK(length(Id)=32).
                        if (!replace) cmd.Parameters.AddWithValue("@id", SqliteStore.StoreValue(Guid.NewGuid().ToString("N")));
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                    return replace;
                }
            }
        }
        /// <summary>
        /// Numbers are resolved against the snapshot the caller last listed, while names are
        /// resolved against current rows.
        /// </summary>
        internal SavedDxFilter Resolve(string call, string selector, List<SavedDxFilter> snapshot)
        {
            selector = (selector ?? "").Trim(' ');
            // List takes Gate on its own; the lock is released before the comparisons below.
            var rows = List(call);
            if (Regex.IsMatch(selector, @"\A[0-9]+\z"))
            {
                int number;
                // NumberStyles.None with a digit-only selector means only overflow fails the
                // parse, so "99999999999" and "0" both get the range message.
                if (!int.TryParse(selector, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > Limit) throw new FormatException("Filter number must be between 1 and 50.");
                if (snapshot == null) throw new FormatException("Use LIST DX FILTERS before selecting a filter by number.");
                if (snapshot.Count != rows.Count) throw new FormatException("Your saved filter list changed. Use LIST DX FILTERS again.");
                // Rows are compared position by position on Id, Expression and Name, so any
                // insert, delete, rename or edit since the listing forces a new LIST.
                for (int i = 0; i < rows.Count; i++) if (snapshot[i].Id != rows[i].Id || snapshot[i].Expression != rows[i].Expression || snapshot[i].Name != rows[i].Name) throw new FormatException("Your saved filter list changed. Use LIST DX FILTERS again.");
                // With a valid snapshot of 3 rows, "2" returns rows[1] and "4" fails here.
                if (number > rows.Count) throw new FormatException("That filter number is not in your list.");
                return rows[number - 1];
            }
            // Name rejects digit-only input, but digits are handled above, so this path sees only
            // names.
            string key = Name(selector).ToUpperInvariant();
            // An ordinal match on the uppercased key, so "my dx" finds a row saved as "MY DX".
            var found = rows.Find(row => row.Key == key);
            if (found == null) throw new FormatException("No saved DX filter named '" + Name(selector) + "'.");
            return found;
        }
        /// <summary>
        /// Deletes by owner and Id, so a filter resolved for one caller cannot remove another
        /// owner's row.
        /// </summary>
        internal void Delete(string call, SavedDxFilter filter)
        {
            lock (Gate)
            {
                using (var db = SqliteStore.Open(connectionString))
                {
                    using var tx = db.BeginTransaction();
                    using (var cmd = Command("DELETE FROM [SavedDxFilter] WHERE [OwnerCall]=@owner COLLATE NOCASE AND [Id]=@id", db, tx))
                    {
                        cmd.Parameters.AddWithValue("@owner", SqliteStore.StoreValue(Owner(call)));
                        cmd.Parameters.AddWithValue("@id", SqliteStore.StoreValue(filter.Id));
                        // If anything other than exactly one row is removed, the method throws
                        // before Commit and the transaction is disposed without committing.
                        if (cmd.ExecuteNonQuery() != 1) throw new FormatException("That saved filter no longer exists. Use LIST DX FILTERS again.");
                        tx.Commit();
                    }
                }
            }
        }
        /// <summary>Deletes aged user profiles and any filters owned by their callsigns in one transaction.</summary>
        /// <returns>Callsigns queued for serialized live-object cleanup.</returns>
        internal static List<string> Purge(string connectionString, DateTime cutoff)
        {
            lock (Gate)
            {
                using (var db = SqliteStore.Open(connectionString))
                {
                    using var tx = db.BeginTransaction();
                    var calls = new List<string>();
                    // The callsigns are collected before deletion so they can be returned, and
                    // rows with a NULL Call are skipped.
                    using (var cmd = Command("SELECT [Call] FROM [User] WHERE ARC_DATE([Dts])<@cutoff", db, tx)) { cmd.Parameters.AddWithValue("@cutoff", cutoff.Ticks); using var reader = cmd.ExecuteReader(); while (reader.Read()) if (!reader.IsDBNull(0)) calls.Add(reader.GetString(0)); }
                    // Filters go only when an aged user matches the owner and no surviving user
                    // (newer Dts or NULL Dts) matches it under the key collation, so a surviving
                    // case-variant profile keeps them. This must run before the User delete
                    // because both subqueries read User.
                    using (var cmd = Command("DELETE FROM [SavedDxFilter] WHERE [OwnerCall] COLLATE NOCASE IN (SELECT [Call] FROM [User] WHERE ARC_DATE([Dts])<@cutoff) AND [OwnerCall] COLLATE NOCASE NOT IN (SELECT [Call] FROM [User] WHERE [Call] IS NOT NULL AND (ARC_DATE([Dts])>=@cutoff OR [Dts] IS NULL))", db, tx)) { cmd.Parameters.AddWithValue("@cutoff", cutoff.Ticks); cmd.ExecuteNonQuery(); }
                    // Deletes the same aged rows the first select found, inside the same
                    // transaction.
                    using (var cmd = Command("DELETE FROM [User] WHERE ARC_DATE([Dts])<@cutoff", db, tx)) { cmd.Parameters.AddWithValue("@cutoff", cutoff.Ticks); cmd.ExecuteNonQuery(); }
                    tx.Commit();
                    return calls;
                }
            }
        }
        /// <summary>Removes saved filters for a deleted user profile within the caller's transaction.</summary>
        internal static void DeleteOwned(SqliteConnection db, SqliteTransaction tx, string call)
        { using (var cmd = Command("DELETE FROM [SavedDxFilter] WHERE [OwnerCall]=@owner COLLATE NOCASE", db, tx)) { cmd.Parameters.AddWithValue("@owner", SqliteStore.StoreValue(call)); cmd.ExecuteNonQuery(); } }
        /// <summary>
        /// Every SavedDxFilterStore statement is built here, including DDL, so each literal COLLATE
        /// NOCASE becomes the collation named by SqliteLegacyTextContract for this connection and
        /// transaction.
        /// </summary>
        private static SqliteCommand Command(string sql, SqliteConnection db, SqliteTransaction tx = null)
        {
            if (sql.Contains("COLLATE NOCASE")) sql = sql.Replace("COLLATE NOCASE", "COLLATE " + SqliteLegacyTextContract.KeyCollation(db, tx));
            var cmd = db.CreateCommand(); cmd.CommandText = sql; cmd.Transaction = tx; return cmd;
        }
        private static void AddKey(SqliteCommand cmd, string owner, string key)
        { cmd.Parameters.AddWithValue("@owner", SqliteStore.StoreValue(owner)); cmd.Parameters.AddWithValue("@key", SqliteStore.StoreValue(key)); }
        private static void Execute(SqliteConnection db, SqliteTransaction tx, string sql) { using var cmd = Command(sql, db, tx); cmd.ExecuteNonQuery(); }
        /// <summary>
        /// One static lock shared by every instance, by UserProfileSchema and by the static
        /// methods, so all saved-filter database work in this process is serialized.
        /// </summary>
        internal static readonly object Gate = new object();
    }

    /// <summary>
    /// Holds the user retention entry point, which runs through the object manager's user cache.
    /// </summary>
    public sealed class UserMaintenance
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        internal static void Purge(ObjectManager om)
        {
            // The cutoff is now minus DbYears years in UTC; with 2 it is two years back, and the
            // info line is written only when PurgeExpired returns normally.
            try { om.Caches.User.PurgeExpired(DateTime.UtcNow.AddYears(-om.ArcServerCfg.Caches.User.DbYears)); Log.Info("User database and saved DX filters trimmed to " + om.ArcServerCfg.Caches.User.DbYears + " year(s)"); }
            catch (Exception exception) { Log.Warn("User/filter retention failed; transaction rolled back.", exception); }
        }
    }
}

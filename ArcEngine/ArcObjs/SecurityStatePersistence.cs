/*
 * Keeps learned security admission state across restarts as a JSON checkpoint in the single row of
 * a SQLite table. The constructor restores the state only if the file passes the path, format,
 * owner-instance and size checks; any failure disables persistence and leaves a fresh in-memory
 * admission. After construction, saves come from a 30-second timer once Start is called,
 * synchronously from operator changes through SaveRequired, and once more on Dispose. All three
 * take the writer lock. A first save builds a temporary database and renames it into place.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using log4net;
using Microsoft.Data.Sqlite;

namespace ArcEngine.ArcObjs {
    internal sealed class SecurityStatePersistence : IDisposable {
        /// <summary>
        /// Value stamped into the database header and required by RequireFormat on every open.
        /// </summary>
        const int ApplicationId = 0x41524353;
        /// <summary>
        /// Cap on the serialized checkpoint; the file on disk may be up to twice this.
        /// </summary>
        const int MaximumBytes = 32 * 1024 * 1024;
        static readonly ILog Log = LogManager.GetLogger(typeof(SecurityStatePersistence));
        readonly string path;
        readonly Guid instance;
        readonly Func<ArcServerConfig.SecurityCfg> configuration;
        readonly Func<DateTime> utc;
        /// <summary>
        /// The monotonic clock is Stopwatch ticks converted to seconds.
        /// </summary>
        readonly Func<double> monotonic;
        readonly object writer = new object();
        Timer timer;
        /// <summary>
        /// disabled is set only by a failed restore and stopped only by Dispose; either blocks all
        /// further saves.
        /// </summary>
        bool disabled, stopped;
        internal SecurityAdmission Admission { get; private set; }
        internal string Error { get; private set; }

        internal SecurityStatePersistence(string file, Guid identity, Func<ArcServerConfig.SecurityCfg>cfg, Func<DateTime>utcClock = null, Func<double>monotonicClock = null) {
            path = Path.GetFullPath(file); instance = identity; configuration = cfg;
            utc = utcClock ?? (() => DateTime.UtcNow);
            monotonic = monotonicClock ?? (() => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency);
            Admission = new SecurityAdmission();
            try {
                CheckPath();
                if (File.Exists(path)) {
                    if(new FileInfo(path).Length > 2L * MaximumBytes) throw new InvalidDataException("Security database exceeds size limit.");
                    byte[] payload; using (var db = Open(path, true)) {
                        RequireFormat(db);
                        using (var command = db.CreateCommand()) {
                            // Instance and payload length are checked first, so a foreign or
                            // oversized row is rejected before its blob is loaded.
                            command.CommandText = "SELECT Instance, length(Payload) FROM SecurityState WHERE Id=1";
                            using (var reader = command.ExecuteReader()) if (!reader.Read()
                                || reader.GetString(0) != instance.ToString("D") || reader.GetInt64(1) > MaximumBytes)
                                throw new InvalidDataException("Security database identity or payload size is incompatible.");
                            command.CommandText = "SELECT Payload FROM SecurityState WHERE Id=1";
                            payload = (byte[])command.ExecuteScalar();
                        }
                    }
                    using (var stream = new MemoryStream(payload, false)) {
                        var state = (SecurityCheckpoint)Serializer().ReadObject(stream);
                        // Restoring takes the current config and both clocks; Admission is
                        // replaced only if this succeeds.
                        Admission = SecurityAdmission.RestoreState(state, configuration(), instance, monotonic(), utc());
                    }
                    Log.Info("Restored bounded learned security state before incoming listeners.");
                }
            } catch (Exception ex) {
                // The fresh Admission from above stays in use and the existing file is left
                // untouched.
                disabled = true; Error = ex.GetType().Name + ": " + ex.Message;
                Log.Error("Learned security state could not be restored; memory protection remains active. Existing file preserved; persistence disabled until reviewed. " + Error);
            }
            // The hook is set even when disabled, so operator changes then get an IOException from
            // SaveRequired.
            Admission.SaveOperatorChange = SaveRequired;
        }
        /// <summary>
        /// Creates the timer at most once, with a 30-second first delay and period; it does nothing
        /// when disabled or stopped.
        /// </summary>
        internal void Start() { lock (writer) if (!disabled && !stopped && timer == null) timer = new Timer(Tick, null, 30000, 30000); }
        static DataContractJsonSerializer Serializer() { return new DataContractJsonSerializer(typeof(SecurityCheckpoint), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 2000000 }); }
        void CheckPath() {
            // UNC paths and an empty instance id are refused.
            if (path.StartsWith("\\\\", StringComparison.Ordinal) || instance == Guid.Empty) throw new InvalidDataException("Security state requires an owned local instance.");
            // Every existing ancestor directory is checked, and any reparse point such as a
            // symbolic link or junction is refused.
            for (DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(path)); d != null; d = d.Parent)
                if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked security state directory refused.");
            if (File.Exists(path) && (File.GetAttributes(path)&FileAttributes.ReparsePoint) != 0) throw new IOException("Linked security state file refused.");
        }
        static SqliteConnection Open(string file, bool existing) {
            ArcEngine.ArcDatabase.Sqlite.SqliteStore.InitializeProvider();
            // An existing file is opened without create mode, and pooling is off so disposing the
            // connection closes the file.
            var b = new SqliteConnectionStringBuilder { DataSource = file, Mode = existing ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 2 };
            var db = new SqliteConnection(b.ToString()); try { db.Open(); return db; } catch { db.Dispose(); throw; }
        }
        static void RequireFormat(SqliteConnection db) {
            using (var c = db.CreateCommand()) {
                c.CommandText = "PRAGMA application_id"; if (Convert.ToInt32(c.ExecuteScalar()) != ApplicationId) throw new InvalidDataException("Not an ARC security state database.");
                c.CommandText = "PRAGMA user_version"; if (Convert.ToInt32(c.ExecuteScalar()) != 1) throw new InvalidDataException("Security database version is unsupported.");
            }
        }
        void Tick(object unused) {
            // If a save already holds the lock, this tick is skipped rather than queued.
            if (!Monitor.TryEnter(writer)) return;
            try { if (!stopped && !disabled) SaveLocked();}
            catch (Exception ex) { Error = ex.Message; Log.Warn("Security checkpoint failed; previous committed state retained. " + Error); }
            finally { Monitor.Exit(writer); }
        }
        /// <summary>
        /// Throws in both cases so the caller learns the change exists only in memory.
        /// </summary>
        internal void SaveRequired() {
            lock (writer) {
                if (disabled || stopped) throw new IOException("Security change applied in memory, but checkpoint persistence is unavailable: " + Error);
                try { SaveLocked(); }
                catch (Exception ex) { Error = ex.Message; Log.Error("Security operator change could not be checkpointed.", ex); throw new IOException("Security change applied in memory, but could not be saved for restart.", ex); }
            }
        }
        void SaveLocked() {
            // Links are checked again on every save, not only at construction.
            CheckPath();
            var state = Admission.CaptureState(configuration(), instance, monotonic(), utc());
            // BoundedStream aborts serialization past MaximumBytes before anything touches the
            // database.
            byte[] payload; using (var stream = new BoundedStream(MaximumBytes)) { Serializer().WriteObject(stream, state); payload = stream.ToArray(); }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            bool firstCreate = !File.Exists(path);
            // A first save writes to a uniquely named temp file, so a partly built database never
            // appears at the real path; later saves update the file in place inside one
            // transaction.
            string target = firstCreate ? path + "." + Guid.NewGuid().ToString("N") + ".tmp" : path;
            try {
                using (var db = Open(target, false)) {
                    // An existing file must still carry the format stamp and this instance's id.
                    if (!firstCreate) { RequireFormat(db); using (var c = db.CreateCommand()) { c.CommandText = "SELECT Instance FROM SecurityState WHERE Id=1"; if (Convert.ToString(c.ExecuteScalar()) != instance.ToString("D")) throw new InvalidDataException("Security database ownership changed.");} }
                    // max_page_count caps how far the database can grow, and synchronous=EXTRA
                    // waits for disk writes at commit.
                    using (var pragma = db.CreateCommand()) { pragma.CommandText = "PRAGMA journal_mode=DELETE; PRAGMA synchronous=EXTRA; PRAGMA max_page_count=16384;"; pragma.ExecuteNonQuery(); }
                    using (var tx = db.BeginTransaction())
                    using (var create = db.CreateCommand()) {
                        create.Transaction = tx;
                        // CHECK(Id=1) allows only one row, which INSERT OR REPLACE below
                        // overwrites.
                        create.CommandText = "PRAGMA application_id=" + ApplicationId + "; PRAGMA user_version=1; CREATE TABLE IF NOT EXISTS SecurityState(Id INTEGER PRIMARY KEY CHECK(Id=1), Instance TEXT NOT NULL, Payload BLOB NOT NULL);";
                        create.ExecuteNonQuery();
                        create.CommandText = "INSERT OR REPLACE INTO SecurityState(Id,Instance,Payload) VALUES(1,$instance,$payload)";
                        create.Parameters.AddWithValue("$instance", instance.ToString("D")); create.Parameters.AddWithValue("$payload", payload);
                        create.ExecuteNonQuery(); tx.Commit();
                    }
                }
                // The rename happens after the using block has closed the connection.
                if (firstCreate) File.Move(target, path);
                Error = null;
            } finally { if (firstCreate && File.Exists(target)) File.Delete(target); }
        }
        /// <summary>
        /// Only stops the timer; Start can create it again, and explicit saves still work.
        /// </summary>
        internal void StopPeriodic() { lock (writer) if (timer != null) { timer.Dispose(); timer = null; } }
        public void Dispose() {
            lock (writer) {
                // A second Dispose returns at once; the final save runs unless disabled, and its
                // failure is logged, not thrown.
                if (stopped) return; stopped = true;
                if (timer != null) { timer.Dispose(); timer = null; }
                if (!disabled) try { SaveLocked(); Log.Info("Final learned security checkpoint committed after connections stopped."); } catch (Exception ex) { Error = ex.Message; Log.Error("Final security checkpoint failed; previous committed state retained.", ex); }
            }
        }
        /// <summary>
        /// Memory stream that throws once its total length would pass the given byte limit.
        /// </summary>
        sealed class BoundedStream : MemoryStream {
            readonly int maximum; internal BoundedStream(int maximum) { this.maximum = maximum; }
            /// <summary>
            /// A write that would cross the limit is rejected whole, before any of its bytes are
            /// stored.
            /// </summary>
            public override void Write(byte[] buffer,int offset,int count) { if(Length+count>maximum) throw new InvalidDataException("Security checkpoint exceeds byte limit."); base.Write(buffer,offset,count); }
            public override void WriteByte(byte value) { if(Length>=maximum) throw new InvalidDataException("Security checkpoint exceeds byte limit."); base.WriteByte(value); }
        }
    }
}

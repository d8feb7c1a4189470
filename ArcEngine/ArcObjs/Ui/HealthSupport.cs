/*
 * Gathers health data for a running process: a rolling history of resource samples summarised over
 * time windows, counts of recent events, progress of named operations, timing of history queries
 * with rate-limited warnings, and the process's TCP connection states read from the Windows TCP
 * table. HealthEvents holds static shared state behind a single lock. HistoryQueryTrace reports
 * into that state when disposed, and HealthEvents.Fill copies all of it into a HealthData
 * snapshot. HealthHistory and HealthTcp work on their own and return copies or counts to their
 * callers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ArcEngine.ArcCmds;
using ArcInterfaces.Ui;
using log4net;

namespace ArcEngine.ArcObjs.Ui
{
    /// <summary>
    /// Keeps samples in arrival order, and Window relies on their Seconds values rising.
    /// PeakThreads is the highest thread count seen since creation and does not drop when old
    /// samples are trimmed.
    /// </summary>
    internal sealed class HealthHistory
    {
        private readonly System.Collections.Generic.Queue<HealthSample> samples = new System.Collections.Generic.Queue<HealthSample>();
        internal int PeakThreads { get; private set; }

        internal void Add(HealthSample sample)
        {
            // A copy is queued so that later changes to the caller's sample do not alter history.
            // Trimming then keeps at most 721 samples and drops any older than an hour before the
            // newest, but never the last one: with the newest at 5000 s, a sample at 1399 s goes
            // and one at 1400 s stays.
            samples.Enqueue(sample.Copy());
            if (sample.ResourceError == null) PeakThreads = Math.Max(PeakThreads, sample.Threads);
            while (samples.Count > 721 || samples.Count > 1 && samples.Peek().Seconds < sample.Seconds - 3600) samples.Dequeue();
        }

        /// <summary>
        /// Returns deep copies in order, so callers cannot change stored samples.
        /// </summary>
        internal HealthSample[] Copy() => samples.Select(s => s.Copy()).ToArray();

        internal HealthWindow Window(double now, int seconds)
        {
            // The window covers samples at or after now minus seconds. Partial starts out true, so
            // an empty window reports zero samples and partial.
            var values = samples.Where(s => s.Seconds >= now - seconds).ToArray();
            var window = new HealthWindow{Partial = true, SampleCount = values.Length};
            if (values.Length == 0) return window;
            window.SpanSeconds = values.Last().Seconds - values.First().Seconds;
            // Partial is set when coverage starts more than 10 s after the window opens or the
            // newest sample is over 15 s old. With now 1000 and seconds 300, a first sample at 712
            // gives 288 < 290 and counts as partial; one at 705 gives 295 and does not.
            window.Partial = now - values.First().Seconds < seconds - 10 || now - values.Last().Seconds > 15;
            for (var i = 1; i < values.Length; ++i) if (values[i].Seconds - values[i - 1].Seconds > 15) window.Partial = true;
            // Samples with a resource error are left out of the thread, handle and memory figures,
            // but their presence marks the window partial.
            var resources = values.Where(s => s.ResourceError == null).ToArray();
            if (resources.Length != values.Length) window.Partial = true;
            if (resources.Length > 0)
            {
                window.ThreadAverage = resources.Average(s => s.Threads);
                window.ThreadPeak = resources.Max(s => s.Threads);
                // Changes need two valid samples and compare the first and last valid ones, which
                // need not be the window's endpoints.
                if (resources.Length > 1)
                {
                    window.ThreadChange = resources.Last().Threads - resources.First().Threads;
                    window.HandleChange = resources.Last().Handles - resources.First().Handles;
                    window.PrivateBytesChange = resources.Last().PrivateBytes - resources.First().PrivateBytes;
                }
            }
            // A missing CPU value is skipped without marking the window partial, unlike a missing
            // TCP count below.
            var cpu = values.Where(s => s.CpuPercent.HasValue).ToArray();
            if (cpu.Length > 0) window.CpuAverage = cpu.Average(s => s.CpuPercent.Value);
            var tcp = values.Where(s => s.TcpEstablished.HasValue).ToArray();
            if (tcp.Length != values.Length) window.Partial = true;
            if (tcp.Length > 0)
            {
                window.TcpAverage = tcp.Average(s => s.TcpEstablished.Value);
                window.TcpPeak = tcp.Max(s => s.TcpEstablished.Value);
            }
            return window;
        }
    }

    /// <summary>
    /// Counts events per whole second in a ring of 901 buckets, each tagged with the second it
    /// currently holds, so stale buckets are recognised and never summed.
    /// </summary>
    internal sealed class HealthEventWindow
    {
        /// <summary>
        /// long.MinValue marks a bucket never used; it can never fall inside a counted range.
        /// </summary>
        private readonly long[] stamps = Enumerable.Repeat(long.MinValue, 901).ToArray();
        private readonly long[] counts = new long[901];

        internal void Add(long second)
        {
            // Seconds 5 and 906 share bucket 5. When a newer second lands in a bucket, the old
            // count is cleared before it is incremented.
            var bucket = (int)(second % counts.Length);
            if (stamps[bucket] != second) { stamps[bucket] = second; counts[bucket] = 0; }
            counts[bucket]++;
        }

        /// <summary>
        /// Sums buckets stamped in the 900 seconds ending at second, current second included. For
        /// second 1000, stamps 101 to 1000 count and 100 does not.
        /// </summary>
        internal long Count(long second)
        {
            long total = 0;
            for (var i = 0; i < counts.Length; ++i)
                if (stamps[i] > second - 900 && stamps[i] <= second) total += counts[i];
            return total;
        }
    }

    /// <summary>
    /// Every member reads and writes shared state under gate. Windows and durations use a monotonic
    /// stopwatch, while reported timestamps use UTC wall time.
    /// </summary>
    internal static class HealthEvents
    {
        private static readonly object gate = new object();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly HealthEventWindow disconnects = new HealthEventWindow(), errors = new HealthEventWindow(), slowActivities = new HealthEventWindow();
        private static DateTime? lastError, lastSave, lastSlowActivity;
        private static string lastSlowActivityCall, lastSlowActivityName;
        private static double lastSlowActivitySeconds;
        private static int lastRows;
        /// <summary>
        /// historySuppressed is a running total; pendingHistorySuppressed counts only the skips
        /// since the last warning allowed.
        /// </summary>
        private static long historyQueries, historyHits, historyDatabase, historyFailures, historySuppressed, pendingHistorySuppressed;
        /// <summary>
        /// Negative infinity lets the first query of a second or more always be logged.
        /// </summary>
        private static double lastHistoryLog = double.NegativeInfinity;
        private static HistoryQuerySample lastSlowHistory;
        private static readonly System.Collections.Generic.Dictionary<string, Operation> operations = new System.Collections.Generic.Dictionary<string, Operation>();

        private sealed class Operation { internal HealthOperation Data; internal double Started; }

        /// <summary>
        /// Updates the counters and remembers the latest query of 0.25 s or more. It returns true
        /// only for queries of at least one second, at most once per 10 s, and passes back how many
        /// were skipped. Slow queries at 0, 3, 7 and 12 s: the one at 0 logs with 0, those at 3 and
        /// 7 are skipped, and the one at 12 logs with 2.
        /// </summary>
        internal static bool HistoryQuery(HistoryQuerySample sample, out long suppressed)
        {
            lock (gate)
            {
                ++historyQueries;
                if (sample.Path == "Cache") ++historyHits;
                if (sample.Path == "Database") ++historyDatabase;
                if (!sample.Success) ++historyFailures;
                if (sample.TotalSeconds >= 0.25) lastSlowHistory = sample.Copy();
                suppressed = 0;
                if (sample.TotalSeconds < 1) return false;
                if (clock.Elapsed.TotalSeconds - lastHistoryLog < 10) { ++historySuppressed; ++pendingHistorySuppressed; return false; }
                lastHistoryLog = clock.Elapsed.TotalSeconds;
                suppressed = pendingHistorySuppressed; pendingHistorySuppressed = 0;
                return true;
            }
        }

        /// <summary>
        /// Operations are keyed by name and never removed. Active counts overlapping scopes, and
        /// the start time resets only when Active goes from 0 to 1, so elapsed time runs from the
        /// first of overlapping starts.
        /// </summary>
        internal static Scope Begin(string name)
        {
            lock (gate)
            {
                if (!operations.TryGetValue(name, out var operation)) operations.Add(name, operation = new Operation{Data = new HealthOperation{Name = name}});
                if (operation.Data.Active++ == 0) { operation.Started = clock.Elapsed.TotalSeconds; operation.Data.StartedUtc = DateTime.UtcNow; }
            }
            return new Scope(name);
        }

        /// <summary>
        /// Needs a prior Begin for the name, or the dictionary lookup throws. Result and completion
        /// time come from whichever scope ends last, even while others are still active.
        /// </summary>
        private static void End(string name, string result)
        {
            lock (gate)
            {
                var operation = operations[name];
                operation.Data.Active--;
                operation.Data.Result = result;
                operation.Data.CompletedUtc = DateTime.UtcNow;
                operation.Data.ElapsedSeconds = Math.Max(0, clock.Elapsed.TotalSeconds - operation.Started);
            }
        }

        /// <summary>
        /// Elapsed time is truncated to whole stopwatch seconds to pick the event bucket.
        /// </summary>
        internal static void Disconnected() { lock (gate) disconnects.Add((long)clock.Elapsed.TotalSeconds); }
        internal static void Error() { lock (gate) { errors.Add((long)clock.Elapsed.TotalSeconds); lastError = DateTime.UtcNow; } }
        internal static void Saved(int rows) { lock (gate) { lastSave = DateTime.UtcNow; lastRows = rows; } }
        internal static void SlowActivity(string call, string name, double seconds)
        {
            lock (gate)
            {
                slowActivities.Add((long)clock.Elapsed.TotalSeconds);
                lastSlowActivity = DateTime.UtcNow; lastSlowActivityCall = call; lastSlowActivityName = name; lastSlowActivitySeconds = seconds;
            }
        }

        /// <summary>
        /// Copies everything under the lock so the snapshot is consistent.
        /// </summary>
        internal static void Fill(HealthData data)
        {
            lock (gate)
            {
                data.Errors15Minutes = errors.Count((long)clock.Elapsed.TotalSeconds);
                data.Disconnects15Minutes = disconnects.Count((long)clock.Elapsed.TotalSeconds);
                data.SlowActivities15Minutes = slowActivities.Count((long)clock.Elapsed.TotalSeconds);
                data.LastErrorUtc = lastError; data.LastSaveSuccessUtc = lastSave; data.LastSaveRows = lastRows;
                data.LastSlowActivityUtc = lastSlowActivity; data.LastSlowActivityCall = lastSlowActivityCall;
                data.LastSlowActivityName = lastSlowActivityName; data.LastSlowActivitySeconds = lastSlowActivitySeconds;
                data.HistoryQueries = historyQueries; data.HistoryCacheHits = historyHits; data.HistoryDatabaseQueries = historyDatabase;
                data.HistoryFailures = historyFailures; data.HistoryDetailLogsSuppressed = historySuppressed;
                data.LastSlowHistory = lastSlowHistory == null ? null : lastSlowHistory.Copy();
                // Operations still active report live time since their start instead of the last
                // completed duration, and the list is sorted by name.
                data.Operations = operations.Values.Select(op =>
                {
                    var snapshot = op.Data.Copy();
                    if (snapshot.Active > 0) snapshot.ElapsedSeconds = Math.Max(0, clock.Elapsed.TotalSeconds - op.Started);
                    return snapshot;
                }).OrderBy(op => op.Name).ToArray();
            }
        }

        /// <summary>
        /// Result defaults to "Failed", so a scope disposed without the caller setting it, for
        /// example after an exception, records a failure. Interlocked.Exchange lets End run once
        /// even if Dispose is called twice or from two threads.
        /// </summary>
        internal sealed class Scope : IDisposable
        {
            private readonly string name;
            private int ended;
            internal string Result = "Failed";
            internal Scope(string value) { name = value; }
            public void Dispose() { if (Interlocked.Exchange(ref ended, 1) == 0) End(name, Result); }
        }
    }

    /// <summary>
    /// Times one history command from construction to Dispose. Phase times come from Measure
    /// scopes, and nothing is reported unless the caller sets Queried.
    /// </summary>
    internal sealed class HistoryQueryTrace : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HistoryQueryTrace));
        private readonly NodeUserCmd command;
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        internal readonly HistoryQuerySample Data;
        internal bool Queried;
        private bool disposed;
        internal HistoryQueryTrace(NodeUserCmd command)
        {
            this.command = command;
            var call = command.Requester.Call;
            Data = new HistoryQuerySample{
                Call = call == null ? "(unknown)" : call.Substring(0, Math.Min(call.Length, 32)),
                Path = "Not queried"
            };
        }

        /// <summary>
        /// Returns null for a null trace; a using statement accepts null, so callers can skip
        /// tracing without branching.
        /// </summary>
        internal static IDisposable Measure(HistoryQueryTrace trace, HistoryPhase phase) => trace == null ? null : new Measurement(trace, phase);

        private sealed class Measurement : IDisposable
        {
            private readonly HistoryQueryTrace owner;
            private readonly HistoryPhase phase;
            private readonly long started = Stopwatch.GetTimestamp();
            private bool done;
            internal Measurement(HistoryQueryTrace owner, HistoryPhase phase) { this.owner = owner; this.phase = phase; }
            public void Dispose()
            {
                if (done) return;
                done = true;
                // Converts raw timestamp ticks to seconds. Phases add with +=, so a phase measured
                // several times accumulates; a phase not listed is ignored.
                var seconds = (Stopwatch.GetTimestamp() - started) / (double)Stopwatch.Frequency;
                switch (phase)
                {
                    case HistoryPhase.CacheWait: owner.Data.CacheWaitSeconds += seconds; break;
                    case HistoryPhase.Select: owner.Data.SelectSeconds += seconds; break;
                    case HistoryPhase.Copy: owner.Data.CopySeconds += seconds; break;
                    case HistoryPhase.Save: owner.Data.SaveSeconds += seconds; break;
                    case HistoryPhase.Sql: owner.Data.SqlSeconds += seconds; break;
                    case HistoryPhase.Format: owner.Data.FormatSeconds += seconds; break;
                    case HistoryPhase.Output: owner.Data.OutputSeconds += seconds; break;
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (!Queried) return;
            Data.Utc = DateTime.UtcNow;
            Data.TotalSeconds = elapsed.Elapsed.TotalSeconds;
            // HistoryQuery both records the sample and decides whether this warning may be
            // written. The command's DxHistoryWarningLogged flag is set only when a warning is
            // actually written.
            if (!HealthEvents.HistoryQuery(Data, out var suppressed) || !Log.IsWarnEnabled) return;
            Log.WarnFormat("Slow DX history: call={0}, path={1}, requested={2}, cached={3}, matches={4}, returned={5}, success={6}, total={7:F3}s, wait={8:F3}s, select={9:F3}s, copy={10:F3}s, save={11:F3}s, sql={12:F3}s, format={13:F3}s, output={14:F3}s; detail logs suppressed={15}; arguments omitted.", Data.Call, Data.Path, Data.Requested, Data.CachedRows, Data.Matches, Data.Returned, Data.Success, Data.TotalSeconds, Data.CacheWaitSeconds, Data.SelectSeconds, Data.CopySeconds, Data.SaveSeconds, Data.SqlSeconds, Data.FormatSeconds, Data.OutputSeconds, suppressed);
            command.DxHistoryWarningLogged = true;
        }
    }

    internal sealed class HealthTcpCounts { internal int Established, CloseWait, Listening, Other; }

    /// <summary>
    /// Counts TCP connections owned by one process, across the IPv4 and IPv6 tables.
    /// </summary>
    internal static class HealthTcp
    {
        // TCP_TABLE_OWNER_PID_ALL
        [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

        internal static HealthTcpCounts Read(int processId)
        {
            var counts = new HealthTcpCounts();
            // GetHashCode on these enum values returns their integer value, which the native call
            // takes as the address family.
            ReadFamily(System.Net.Sockets.AddressFamily.InterNetwork.GetHashCode(), processId, counts);
            ReadFamily(System.Net.Sockets.AddressFamily.InterNetworkV6.GetHashCode(), processId, counts);
            return counts;
        }

        private static void ReadFamily(int family, int processId, HealthTcpCounts counts)
        {
            var size = 0;
            // The first call passes no buffer to learn the needed size. 122 is the Win32
            // insufficient-buffer code, which is expected here.
            var result = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 5, 0);
            if (result != 122 && result != 0) throw new Win32Exception((int)result);
            // The table can grow between calls. On another 122 the size has been updated, so the
            // loop retries with it, up to three times.
            for (var attempt = 0; attempt < 3; ++attempt)
            {
                // Sizes are accepted from 4 bytes, enough for the row count, up to 16 MiB.
                if (size < 4 || size > 16 * 1024 * 1024) throw new InvalidOperationException("TCP table size outside bounds");
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    var requested = size;
                    result = GetExtendedTcpTable(buffer, ref size, false, family, 5, 0);
                    if (result == 122) continue;
                    if (result != 0) throw new Win32Exception((int)result);
                    if (size > requested || size < 4) throw new InvalidOperationException("TCP table size changed");
                    // Copying into a managed array makes the parsing below bounds-checked.
                    var bytes = new byte[size];
                    Marshal.Copy(buffer, bytes, 0, bytes.Length);
                    Accumulate(bytes, family == System.Net.Sockets.AddressFamily.InterNetworkV6.GetHashCode(), processId, counts);
                }
                finally { Marshal.FreeHGlobal(buffer); }
                return;
            }
            // Reached only after three insufficient-buffer results in a row.
            throw new InvalidOperationException("TCP table changed during sampling");
        }

        /// <summary>
        /// The buffer is a row count followed by fixed-size rows; Marshal derives the row offset
        /// and the Pid and State positions from the structs below. For IPv4 the rows start at 4 and
        /// take 24 bytes, so a 100-byte buffer holds at most 4 rows.
        /// </summary>
        internal static void Accumulate(byte[] bytes, bool ipv6, int processId, HealthTcpCounts counts)
        {
            var rowType = ipv6 ? typeof(Row6) : typeof(Row4);
            var rowSize = Marshal.SizeOf(rowType);
            var rowOffset = Marshal.OffsetOf(ipv6 ? typeof(Table6) : typeof(Table4), "Row").ToInt32();
            var pidOffset = Marshal.OffsetOf(rowType, "Pid").ToInt32();
            var stateOffset = Marshal.OffsetOf(rowType, "State").ToInt32();
            if (bytes.Length < rowOffset) throw new InvalidOperationException("Truncated TCP header");
            var rows = BitConverter.ToUInt32(bytes, 0);
            if (rows > (bytes.Length - rowOffset) / rowSize) throw new InvalidOperationException("Truncated TCP rows");
            for (var i = 0; i < rows; ++i)
            {
                var row = rowOffset + i * rowSize;
                // Rows owned by other processes are skipped.
                if (BitConverter.ToUInt32(bytes, row + pidOffset) != (uint)processId) continue;
                // These are the standard MIB TCP state values for listen, established and
                // close-wait; any other state counts as Other.
                const uint listen = 2, established = 5, closeWait = 8;
                switch (BitConverter.ToUInt32(bytes, row + stateOffset))
                {
                    case established: counts.Established++; break;
                    case closeWait: counts.CloseWait++; break;
                    case listen: counts.Listening++; break;
                    default: counts.Other++; break;
                }
            }
        }

        /// <summary>
        /// Field order follows the native owner-PID row layouts, whose sizes and offsets Accumulate
        /// uses.
        /// </summary>
        internal struct Row4 { public uint State, LocalAddress, LocalPort, RemoteAddress, RemotePort, Pid; }
        internal struct Row6 { public uint Local0, Local1, Local2, Local3, LocalScope, LocalPort; public uint Remote0, Remote1, Remote2, Remote3, RemoteScope, RemotePort; public uint State, Pid; }
        /// <summary>
        /// These are used only to find where the first row starts after the count.
        /// </summary>
        private struct Table4 { public uint Count; public Row4 Row; }
        private struct Table6 { public uint Count; public Row6 Row; }
    }
}

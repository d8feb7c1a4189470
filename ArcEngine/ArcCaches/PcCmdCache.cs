/*
 * Queues node-user protocol commands for one long-running worker task and holds three lookup
 * caches. AddCmd enqueues under _queueGate within count and size limits and disconnects requesters
 * whose command does not fit. ProcessPcxxCommands dequeues in order, runs Pc9x.Tick on each pass
 * and dispatches each command through Pc9x or the command factory. ShutDown sets a flag under the
 * same lock, waits for the worker to empty the queue, then drains waiting PC11 items.
 * DxSpotBlockCache and LotwCache swap whole HashSet instances so readers need no lock, and
 * CallBookExtCache serializes ZIP lookups under a static lock.
 */
using ArcEngine.ArcCmds;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ArcEngine.ArcCaches {
    internal class PcxxCmdQueueCache {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ObjectManager _om;
        private readonly ConcurrentQueue<NodeUserCmd> _pcxxQueue;
        private readonly object _queueGate = new object();
        /// <summary>
        /// Total message length of queued commands. It is changed only under _queueGate.
        /// </summary>
        private int _queuedCharacters;
        private readonly Task _worker;
        /// <summary>
        /// Read and written only under _queueGate, which lets producers and the worker agree on
        /// when intake stops.
        /// </summary>
        private bool _shuttingDown;

        // Queue-age and command-duration observations reported by Status.
        private long _lastWait, _peakWait;
        /// <summary>
        /// Stopwatch timestamp at which the current pass began. Zero means the worker is idle.
        /// </summary>
        private long _activeSince;

        internal string Status() {
            NodeUserCmd oldest;
            long now = Stopwatch.GetTimestamp();
            // Age of the command at the head of the queue, in Stopwatch ticks. It is zero when the
            // queue is empty.
            long pending = _pcxxQueue.TryPeek(out oldest) ? Math.Max(0L, now - oldest.PcxxQueuedAt) : 0L;
            long active = Interlocked.Read(ref _activeSince);
            return "PC9x queue pending=" + _pcxxQueue.Count.ToString()
                + " oldest=" + Seconds(pending) + "s active=" + Seconds(active == 0L ? 0L : Math.Max(0L, now - active)) + "s"
                + " last-wait=" + Seconds(Interlocked.Read(ref _lastWait)) + "s peak-wait="
                + Seconds(Interlocked.Read(ref _peakWait)) + "s";
        }
        /// <summary>
        /// Converts Stopwatch ticks to seconds with three decimals. A count of 2.5 × Frequency
        /// prints as "2.500".
        /// </summary>
        private static string Seconds(long ticks) { return ((double)ticks / Stopwatch.Frequency).ToString("F3", System.Globalization.CultureInfo.InvariantCulture); }

        internal PcxxCmdQueueCache(ObjectManager om) {
            _om = om;
            _pcxxQueue = new ConcurrentQueue<NodeUserCmd>();
            // LongRunning keeps this blocking loop off ordinary thread-pool work. It has no
            // cancellation token and stops only through ShutDown.
            _worker = Task.Factory.StartNew(ProcessPcxxCommands, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        internal void AddCmd(NodeUserCmd cmd) {
            try {
                // These PC prefixes are queued even when the node-user protocol is disabled.
                var im = cmd.Rx.Msg.StartsWith("PC18^") || cmd.Rx.Msg.StartsWith("PC20^")
                    || cmd.Rx.Msg.StartsWith("PC22^") || cmd.Rx.Msg.StartsWith("PC61^")
                    || cmd.Rx.Msg.StartsWith("PC93^") || cmd.Rx.Msg.StartsWith("PC10^")
                    || cmd.Rx.Msg.StartsWith("PC12^");
                // The non-short-circuit | makes both operands run, but the result is the same as
                // an ordinary OR.
                if (_om.ArcServerCfg.PcxxCfg.EnableNodeUserProtocol | im) {
                    bool overCapacity = false, availability = _om.Pc9x != null && _om.Pc9x.Active;
                    lock (_queueGate) {
                        // Once shutdown has started, reject new work rather than racing the drain.
                        if (_shuttingDown) return;
                        // Limits are 4096 queued commands, 1,048,576 characters per message and
                        // 16,777,216 characters in total. The total check subtracts instead of
                        // adding, so the sum cannot overflow.
                        if (_pcxxQueue.Count >= 4096 || cmd.Rx.Msg.Length > 1024 * 1024
                                || cmd.Rx.Msg.Length > 16 * 1024 * 1024 - _queuedCharacters) {
                            // Rejections are counted on Pc9x only while it exists and is active.
                            if (availability) _om.Pc9x.Capacity++;
                            overCapacity = true;
                        } else {
                            // The enqueue time feeds wait and age statistics. The stored length is
                            // what the worker later subtracts.
                            cmd.PcxxQueuedAt = Stopwatch.GetTimestamp();
                            cmd.PcxxQueuedCharacters = cmd.Rx.Msg.Length;
                            _pcxxQueue.Enqueue(cmd);
                            _queuedCharacters += cmd.PcxxQueuedCharacters;
                            // Wakes the worker if it is blocked in Monitor.Wait.
                            Monitor.Pulse(_queueGate);
                        }
                    }
                    // Disconnecting happens after the lock is released.
                    if (overCapacity) cmd.Requester.Disconnect();
                }
            } catch (Exception ex) {
                _log.Error(ex.Message);
            }
        }

        private void ProcessPcxxCommands() {
            while (true) {
                NodeUserCmd nodeUserCmd;
                lock (_queueGate) {
                    // A successful dequeue ends the loop. The worker returns only when the queue
                    // is empty during shutdown, so accepted commands are processed first.
                    while (!_pcxxQueue.TryDequeue(out nodeUserCmd)) {
                        if (_shuttingDown) return;
                        // After a 1-second timeout the loop exits with no command. Pc9x.Tick then
                        // still runs, so maintenance happens about once a second while idle.
                        if (!Monitor.Wait(_queueGate, 1000)) break;
                    }
                }
                if (nodeUserCmd != null) {
                    lock (_queueGate) _queuedCharacters -= nodeUserCmd.PcxxQueuedCharacters;
                }
                Interlocked.Exchange(ref _activeSince, Stopwatch.GetTimestamp());
                try {
                    try {
                        // Tick runs before each command, and its failure is logged without
                        // skipping the command.
                        if (_om.Pc9x != null) _om.Pc9x.Tick(DateTime.UtcNow);
                    } catch (Exception ex) {
                        _log.Error("PC9x maintenance failed", ex);
                    }
                    if (nodeUserCmd != null) {
                        long wait = Math.Max(0L, Stopwatch.GetTimestamp() - nodeUserCmd.PcxxQueuedAt);
                        Interlocked.Exchange(ref _lastWait, wait);
                        // Only this worker writes _peakWait, so the read followed by the exchange
                        // keeps the maximum.
                        if (wait > Interlocked.Read(ref _peakWait)) Interlocked.Exchange(ref _peakWait, wait);
                        ProcessCommand(nodeUserCmd);
                    }
                } finally {
                    Interlocked.Exchange(ref _activeSince, 0L);
                }
            }
        }

        internal void ShutDown() {
            // Calling this from the worker would make it wait on itself forever.
            if (Task.CurrentId == _worker.Id)
                throw new InvalidOperationException("PC queue shutdown must be requested outside its worker.");
            lock (_queueGate) {
                // Set the flag under the lock so no producer can enqueue afterwards, and wake
                // the consumer so it can observe shutdown and exit.
                _shuttingDown = true;
                Monitor.PulseAll(_queueGate);
            }
            // The worker drains every already-accepted command before returning.
            _worker.Wait();
            // Runs only after the worker has finished.
            if (_om.Pc9x != null) _om.Pc9x.DrainWaitingPc11();
        }

        private void ProcessCommand(NodeUserCmd nodeUserCmd) {
            try {
                // Commands queued under an earlier session version are dropped.
                if (!nodeUserCmd.Requester.IsCurrentPcxxSession(nodeUserCmd.PcxxSessionVersion))
                    return;
                // Pc9x gets first chance. A true result means it handled the command.
                if (_om.Pc9x != null && _om.Pc9x.Process(nodeUserCmd)) return;
                // The first four characters are the command id used for the factory lookup, such
                // as "PC18".
                string cid = nodeUserCmd.Rx.Msg.Substring(0, 4);
                var con = _om.Factory.GetNodeUserCommand(cid);
                if (con != null) con.Exec(nodeUserCmd);
            } catch (Exception ex) {
                _log.Error(ex.Message);
            }
        }
    }
    public sealed class DxSpotBlockCache {
        /// <summary>
        /// Init failures are swallowed here, leaving an empty set.
        /// </summary>
        public DxSpotBlockCache() { try { Init(); } catch { } }
        static readonly ILog Log = LogManager.GetLogger(typeof(DxSpotBlockCache));
        readonly object gate = new object();
        /// <summary>
        /// Replaced as a whole rather than changed in place, so IsBlocked reads it without a lock.
        /// Matching is ordinal and case-sensitive.
        /// </summary>
        volatile HashSet<string> entries = new HashSet<string>(StringComparer.Ordinal);

        public void Init() {
            lock (gate) {
                // On failure the old set stays in place and the exception is rethrown to the
                // caller.
                try { entries = new HashSet<string>(
                      LocalPolicyFiles.Combined("DxSpotBlock"), StringComparer.Ordinal);
                } catch(Exception ex){Log.Warn("DxSpotBlock reload rejected; retaining last good policy.", ex);throw;} } }

        public void LoadConfigFile(string path, string name) {
            lock (gate) {
                // Merges the file into a copy of the current entries, then publishes the copy.
                // Loading only adds entries and never removes them.
                var next = new HashSet<string>(entries, StringComparer.Ordinal);
                foreach (string entry in LocalPolicyFiles.Parse(
                        "DxSpotBlock", File.ReadAllText(path))) next.Add(entry);
                entries=next; } }

        internal bool IsBlocked(string call) { return entries.Contains(call); }
    }

    public sealed class LotwCache {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so reloads are serialized across all instances.
        /// </summary>
        static readonly object _locker = new object();
        volatile HashSet<string> _list;

        /// <summary>
        /// If the first load fails, the cache stays empty and IsLotw returns false.
        /// </summary>
        public LotwCache() { _list = new HashSet<string>(StringComparer.Ordinal); Init(); }

        public bool Init() {
            lock (_locker) {
                try {
                    PrecisionTimer t = new PrecisionTimer(); t.Start();
                    var loaded=new HashSet<string>(StringComparer.Ordinal);
                    using (FileStream fs = new FileStream(Path.Combine(
                            ServerDataRuntime.SetupDataRoot, "LotwUsers.dat"),FileMode.Open,FileAccess.Read)) {
                        StreamReader sr = new StreamReader(fs);
                        string value = sr.ReadLine();
                        // Blank lines and lines starting with '#' are skipped. Other lines are
                        // stored exactly as read, without trimming.
                        while (value != null) { if (value.Length > 0 && !value.StartsWith("#")) loaded.Add(value); value = sr.ReadLine(); } }
                    // Replace the reference only after the whole file has been read; a read
                    // error leaves the last good HashSet visible to IsLotw.
                    _list=loaded;
                    // Returns false after logging when the file cannot be opened or read.
                    t.Stop(); _log.Info(t + "LOTW cache " + _list.Count.ToString() + " users loaded."); return true;
                } catch (Exception ex) { _log.Error(ex.Message); return false; }
            }
        }
        internal bool IsLotw(string call) { return _list.Contains(call); }
    }

    public sealed class CallBookExtCache {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static readonly object _locker = new object();

        public CallBookExtCache() {
        }

        public ArcInterfaces.CallbookExtensionDat GetCallbookExtensionDat(string zip) {
            lock (_locker)
            {
                // A 9-character ZIP is cut to its first 5 characters. Other lengths pass through
                // unchanged.
                if (zip.Length == 9) zip = zip.Substring(0, 5);
                return ArcCallbookExt.CbExtLookup.GetCallbookExtensionDat(zip);
            }
        }

    }
}

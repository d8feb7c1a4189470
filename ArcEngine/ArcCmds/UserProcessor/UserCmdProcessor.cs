/*
 * Queues and runs each connection's typed commands off the receiving thread, and holds two guards
 * that count command bursts. CommandDispatcher keeps a FIFO queue per owner and a ready list of
 * owners. One owner's commands therefore run one at a time in order, while different owners take
 * turns on a bounded number of thread-pool loops, within per-owner, total-count and
 * total-character limits. UserCmdProcessor.Execute greets empty lines and submits a closure that
 * resolves the text to a command class, throttles costly classes, runs the class and then sends
 * the prompt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ArcEngine.ArcObjs.Ui;
using ArcInterfaces.Io;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.UserProcessor;

sealed class CommandDispatcher
{
    internal const int WorkerLimit = 8;
    internal const int OutstandingLimit = 1024;
    internal const int PerConnectionLimit = 32;
    /// <summary>
    /// Cap on the summed Characters of all held items, running ones included; retainedCharacters is
    /// that sum and drops only when an item finishes, is cancelled or is stopped.
    /// </summary>
    const int CharacterLimit = 16777216;
    int retainedCharacters;
    readonly int workerLimit;
    readonly int outstandingLimit;
    readonly int perConnectionLimit;
    readonly Action<object, Exception>? failed;
    int workers;
    int active;
    int outstanding;
    long completed;
    long failures;
    long rejected;
    long cancelled;
    bool stopped;
    readonly object gate = new();
    /// <summary>
    /// While an owner is in running, the head of its queue is the item being executed; only Work's
    /// finally removes it, which keeps outstanding and retainedCharacters balanced.
    /// </summary>
    readonly Dictionary<object, Queue<WorkItem>> owners = new();
    /// <summary>
    /// An owner is in ready or in running but never both, and at most once in ready, because it is
    /// enqueued only when its queue is created or after its running item ends with more left.
    /// </summary>
    readonly Queue<object> ready = new();
    readonly HashSet<object> running = new();
    /// <summary>
    /// Owners marked here are refused by TrySubmit from then on; the weak table lets each mark
    /// vanish with its owner instead of keeping the owner alive.
    /// </summary>
    readonly ConditionalWeakTable<object, object> closedOwners = new();

    internal CommandDispatcher(Action<object, Exception>? onFailure, int perOwner = PerConnectionLimit, int total = OutstandingLimit, int parallel = WorkerLimit)
    {
        if (perOwner < 1 || total < perOwner || parallel is < 1 or > 64) throw new ArgumentOutOfRangeException();
        failed = onFailure; perConnectionLimit = perOwner; outstandingLimit = total; workerLimit = parallel;
    }
    internal bool TrySubmit(object owner, Action command, int characters = 0)
    {
        if (owner is null || command is null || characters < 0) throw new ArgumentNullException();
        lock (gate)
        {
            var pending = owners.TryGetValue(owner, out var queue);
            // The character test is written as a subtraction so that the sum cannot overflow: with
            // 16,777,000 characters retained, a 300-character command fails because 300 > 216.
            if (characters > CharacterLimit - retainedCharacters || stopped || closedOwners.TryGetValue(owner, out _) || outstanding >= outstandingLimit || pending && queue!.Count >= perConnectionLimit)
            {
                rejected++; return false;
            }
            // While fewer than workerLimit loops are alive, each submission may start another one;
            // idle loops end themselves, so workers counts live loops.
            if (workers < workerLimit)
            {
                workers++;
                try
                {
                    // The queued loop blocks on gate, which is held here, so it cannot inspect
                    // ready before this item is added below.
                    if (!ThreadPool.QueueUserWorkItem(Work))
                    {
                        workers--;
                    }
                }
                catch
                {
                    workers--;
                    if (workers == 0)
                    {
                        rejected++;
                        return false;
                    }
                }
                // The item is refused only if no loop is left; any loop still counted exits only
                // after seeing ready empty under gate, so it will find this item.
                if (workers == 0)
                {
                    rejected++;
                    return false;
                }
            }
            if (!pending)
            {
                queue = new();
                owners.Add(owner, queue);
                ready.Enqueue(owner);
            }
            queue!.Enqueue(new WorkItem { Action = command, Characters = characters, EnqueuedTicks = System.Diagnostics.Stopwatch.GetTimestamp() });
            outstanding++; retainedCharacters += characters;
            return true;
        }
    }
    internal bool TryCloseIdleOwner(object owner)
    {
        lock (gate)
        {
            if (owners.ContainsKey(owner)) return false;
            if (!closedOwners.TryGetValue(owner, out _)) closedOwners.Add(owner, owner);
            return true;
        }
    }
    internal void CancelOwner(object? owner)
    {
        if (owner is null) return;
        lock (gate)
        {
            if (!closedOwners.TryGetValue(owner, out _)) closedOwners.Add(owner, owner);
            if (!owners.TryGetValue(owner, out var queue)) return;
            var isRunning = running.Contains(owner);
            // A running owner keeps its head item, because Work's finally still has to dequeue it;
            // that item's counters stay until then.
            var active = isRunning ? queue.Dequeue() : null;
            var dropped = queue.Count;
            foreach (var item in queue) retainedCharacters -= item.Characters;
            queue.Clear();
            cancelled += dropped; outstanding -= dropped;
            if (isRunning) queue.Enqueue(active!);
            else
            {
                owners.Remove(owner);
                for (int count = ready.Count, i = 0; i < count; i++)
                {
                    var next = ready.Dequeue();
                    if (!ReferenceEquals(next, owner)) ready.Enqueue(next);
                }
            }
        }
    }
    void Work(object? ignored)
    {
        object? owner; WorkItem item;
        while (true)
        {
            lock (gate)
            {
                // The worker count drops under gate in the same step that finds no work, which
                // TrySubmit relies on.
                if (ready.Count == 0) { workers--; return; }
                // The item is peeked rather than dequeued, so CancelOwner and Stop can tell that
                // it is running and leave it in place.
                owner = ready.Dequeue(); item = owners[owner].Peek();
                running.Add(owner); active++;
            }
            // The command runs outside gate. A throw is counted and passed to the callback, whose
            // own exceptions are swallowed so that the loop keeps serving other owners.
            try { item.Action(); }
            catch (Exception ex) { lock (gate) failures++; try { failed?.Invoke(owner, ex); } catch { } }
            finally
            {
                lock (gate)
                {
                    active--; outstanding--; completed++;
                    running.Remove(owner);
                    var queue = owners[owner]; retainedCharacters -= queue.Dequeue().Characters;
                    // An owner with more work goes to the back of ready, so owners take turns one
                    // command at a time.
                    if (queue.Count == 0) owners.Remove(owner); else ready.Enqueue(owner);
                }
            }
        }
    }
    /// <summary>
    /// Refuses later submissions and empties ready, so loops exit after their current item. It also
    /// drops every waiting item while leaving each running item at its queue head for Work to
    /// finish.
    /// </summary>
    internal void Stop() { lock (gate) { stopped = true; ready.Clear(); foreach (var owner in new List<object>(owners.Keys)) { var queue = owners[owner]; var runningItem = running.Contains(owner) ? queue.Dequeue() : null; cancelled += queue.Count; outstanding -= queue.Count; foreach (var item in queue) retainedCharacters -= item.Characters; queue.Clear(); if (runningItem is not null) queue.Enqueue(runningItem); else owners.Remove(owner); } } }
    internal CommandDispatchSnapshot Snapshot()
    {
        lock (gate) return new(){ Active=active, Queued=outstanding-active, Completed=completed, Failed=failures, Rejected=rejected, Cancelled=cancelled, OldestQueuedMilliseconds=OldestQueuedMilliseconds(null) };
    }
    internal CommandOwnerSnapshot SnapshotOwner(object? owner)
    {
        lock (gate)
        {
            if (owner is null || !owners.TryGetValue(owner, out var q)) return new();
            var running = this.running.Contains(owner) ? 1 : 0;
            return new(){ Active = running, Queued = q.Count - running, OldestQueuedMilliseconds=OldestQueuedMilliseconds(owner) };
        }
    }
    /// <summary>
    /// Finds the earliest enqueue time among waiting items, skipping the head of a running owner's
    /// queue, and converts that age to milliseconds. With a Frequency of 10,000,000 and an age of
    /// 25,000,000 ticks, it returns 2500; with no waiting item it returns 0. Callers hold gate.
    /// </summary>
    double OldestQueuedMilliseconds(object? selectedOwner)
    {
        long oldest = long.MaxValue;
        foreach (var pair in owners)
        {
            if (selectedOwner is not null && !ReferenceEquals(selectedOwner, pair.Key)) continue;
            var active = running.Contains(pair.Key);
            foreach (var item in pair.Value)
            {
                if (active) { active = false; continue; }
                if (item.EnqueuedTicks < oldest) oldest = item.EnqueuedTicks;
            }
        }
        return oldest == long.MaxValue ? 0 : (System.Diagnostics.Stopwatch.GetTimestamp() - oldest) * 1000d / System.Diagnostics.Stopwatch.Frequency;
    }
    sealed class WorkItem { internal Action Action = null!; internal int Characters; internal long EnqueuedTicks; }
}
sealed class CommandOwnerSnapshot { internal int Active, Queued; internal double OldestQueuedMilliseconds; }
sealed class CommandDispatchSnapshot { internal int Active, Queued; internal long Completed, Failed, Rejected, Cancelled; internal double OldestQueuedMilliseconds; }
sealed class TotalCommandRateGuard
{
    readonly object gate = new(); readonly Queue<double> times = new(); double logged = double.NegativeInfinity;
    internal ArcEngine.ArcObjs.SecurityAdmission.Decision Command(ArcEngine.ArcServerConfig.SecurityCfg cfg, string command, double now)
    {
        lock (gate)
        {
            // Turning the guard off also forgets all recorded times, and blank commands return a
            // default Decision without being counted.
            if (cfg is null || cfg.CommandMode == ArcEngine.ArcServerConfig.SecurityMode.Off) { times.Clear(); return new(); }
            if (string.IsNullOrWhiteSpace(command)) return new();
            // The limit is clamped to 1..10000 and the window to 1..300. Times at least one window
            // old are dropped, and the queue is cut to limit entries before now is added. With a
            // limit of 3 and times 0, 1, 2, a call at now 3 makes four entries: a burst reported
            // with Count 4, allowed unless the mode is Enforce.
            int limit = Math.Max(1, Math.Min(10000, cfg.CommandLimit)), window = Math.Max(1, Math.Min(300, cfg.CommandWindowSeconds));
            while (times.Count > 0 && now - times.Peek() >= window) times.Dequeue();
            while (times.Count >= limit + 1) times.Dequeue();
            times.Enqueue(now);
            if (times.Count <= limit) return new();
            bool log = now - logged >= 30; if (log) logged = now;
            return new() { Allowed = cfg.CommandMode != ArcEngine.ArcServerConfig.SecurityMode.Enforce, Log = log, Reason = "total command burst", Count = times.Count };
        }
    }
}

// Rejects exact low-level command floods.
sealed class UserCommandBurstGuard
{
    internal const int AllowedRepeats = 8;
    static internal readonly long WindowTicks = System.Diagnostics.Stopwatch.Frequency * 2;
    readonly object gate = new();
    string? previous;
    long windowStart;
    int repeats;
    bool blocked;
    internal bool ShouldDisconnect(string? command, long now)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        // Trimming and uppercasing make "sh dx" and " SH DX " count as the same command.
        var normalized = command.Trim().ToUpperInvariant();
        lock (gate)
        {
            if (blocked) return true;
            // The window runs from the first command of the run and does not slide. It restarts on
            // a different command, an expired window or a clock that went backward. Nine identical
            // commands within two seconds return false eight times and then true.
            if (normalized != previous || now - windowStart > WindowTicks || now < windowStart)
            {
                previous = normalized;
                windowStart = now;
                repeats = 1;
            }
            else repeats++;
            if (repeats <= AllowedRepeats) return false;
            blocked = true;
            return true;
        }
    }
}

internal sealed class UserCmdProcessor
{
    static readonly ILog Log = LogManager.GetLogger(typeof(UserCmdProcessor));
    static long _failureLog;
    /// <summary>
    /// Being static, this allows at most two expensive commands at once across all processors;
    /// Wait(0) below never blocks.
    /// </summary>
    static readonly SemaphoreSlim ExpensiveCommands = new(2, 2);
    readonly ObjectManager _om;
    readonly UserCmdLookup _userCmdLookup;
    /// <summary>
    /// Logs at most one failure every two seconds process-wide; the compare-exchange lets only one
    /// thread claim each interval, and the callsign is printed only when it validates.
    /// </summary>
    internal readonly CommandDispatcher Dispatcher = new(static (owner, ex) =>
    {
        var connection = owner as ArcEngine.ArcObjs.ArcConnect;
        string call = connection is null || string.IsNullOrEmpty(connection.Call) || !UtilsCallsign.IsValidCallOrTelnetUserCall(connection.Call) ? "(unknown)" : connection.Call;
        long now = System.Diagnostics.Stopwatch.GetTimestamp(), prior = Interlocked.Read(ref _failureLog);
        if (now - prior >= System.Diagnostics.Stopwatch.Frequency * 2L && Interlocked.CompareExchange(ref _failureLog, now, prior) == prior)
            Log.Error("User command execution failed: call=" + call + "; exception=" + ex.GetType().Name + "; payload omitted. See command failure counters.");
    });

    internal UserCmdProcessor(ObjectManager om)
    {
        _om = om;
        _userCmdLookup = new UserCmdLookup();
    }

    internal void Execute(string? msg, ArcEngine.ArcObjs.ArcConnect requester)
    {
        // Null or over-long input drops the connection before any work is queued.
        if (msg is null || msg.Length > 32768) { requester.Io.Disconnect(); return; }
        msg = msg.Trim();

        // Create a NodeUserCmd object
        var cmd = new NodeUserCmd(requester) { Rx = { Msg = msg } };

        // Give greeting
        if (string.IsNullOrEmpty(msg) && requester.ConnectState != ArcInterfaces.ConnectStateType.ArxClient)
        {
            // An empty line from an ArxClient connection is not greeted but is still queued; the
            // closure then returns at once and sends only the prompt.
            requester.SendId();
            return;
        }

        long received = System.Diagnostics.Stopwatch.GetTimestamp();
        // Using the connection as owner keeps its commands in order, and the message length is
        // charged against the character cap. If the submission is refused, the closure never runs,
        // so the busy reply and prompt are sent right after this call.
        if (!Dispatcher.TrySubmit(requester, () =>
        {
                long commandStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                var commandClass = "Empty line";
                try
                {
                    if (string.IsNullOrEmpty(msg)) return;
                    // A command that has waited more than ten seconds since receipt gets an expiry
                    // notice instead of running.
                    if (System.Diagnostics.Stopwatch.GetTimestamp() - received > System.Diagnostics.Stopwatch.Frequency * 10L)
                    {
                        Reply(cmd, "Command expired while queued; please retry.");
                        return;
                    }
                    var cfg = GetUserCmdCfg(msg);
                    if (cfg is null || string.IsNullOrEmpty(cfg.ClassName))
                    {
                        XmitErrorToUser(cmd, msg);
                        return;
                    }
                    commandClass = cfg.ClassName;
                    bool expensive = commandClass.StartsWith("Set", StringComparison.Ordinal) || commandClass is "ShowDx" or "ShowAnn" or "ShowWx" or "ShowWwv" or "ShowLog" or "LoadDxFilter" or "SaveDxFilter" or "DeleteDxFilter";
                    if (expensive)
                    {
                        // The connection's own admission and a free slot in the shared semaphore
                        // are both required; Wait(0) returns false at once when both slots are
                        // taken.
                        if (!requester.TryAdmitExpensiveCommand() || !ExpensiveCommands.Wait(0))
                        {
                            Reply(cmd, "Expensive command busy or rate limited; please retry shortly.");
                            return;
                        }
                    }
                    // The release happens only for expensive classes, and this try is reached only
                    // after Wait(0) has succeeded.
                    try { _om.Factory.GetNodeUserCommand(commandClass).Exec(cmd); }
                    finally { if (expensive) ExpensiveCommands.Release(); }
                }
                catch
                {
                    try { Reply(cmd, "Command failed. Please try again or contact the sysop."); } catch { }
                    // Rethrowing lets the dispatcher count the failure and run its logging
                    // callback.
                    throw;
                }
                finally
                {
                    requester.SendCommandPrompt();
                    double commandElapsed = (System.Diagnostics.Stopwatch.GetTimestamp() - commandStarted) / (double)System.Diagnostics.Stopwatch.Frequency;
                    // Commands taking 0.25 s or more are reported as slow activity; from 1 s on, a
                    // warning is also logged unless cmd.DxHistoryWarningLogged is set.
                    if (commandElapsed >= 0.25)
                    {
                        string callName = string.IsNullOrWhiteSpace(requester.Call) ? "(unknown)" : requester.Call;
                        HealthEvents.SlowActivity(callName, commandClass, commandElapsed);
                        if (commandElapsed >= 1d && !cmd.DxHistoryWarningLogged)
                            Log.WarnFormat("Slow user command: call={0}, command={1}, seconds={2:F3}; arguments omitted.", callName, commandClass, commandElapsed);
                    }
                }
            }, msg.Length))
        { Reply(cmd, "Command queue busy. Please retry shortly."); requester.SendCommandPrompt(); }
    }
    static void Reply(NodeUserCmd cmd, string text)
    {
        cmd.Tx.DistroType = DistroType.ToRequester; cmd.Tx.Msg.Clear(); cmd.Tx.Msg.Add(text);
        new Publish.Publisher().Process(cmd);
    }

    static void XmitErrorToUser(NodeUserCmd cmd, string msg)
    {
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Unknown command - (" + msg.Substring(0, Math.Min(160, msg.Length)) + ") - Type Help for a list of commands");

        // Publish to client
        var publisher = new Publish.Publisher();
        publisher.Process(cmd);
    }

    /// <summary>
    /// Tries the longest key first. The lowercased text is split on spaces and slashes, and the
    /// first four, three, two and then one words are looked up in turn, so "sh/dx/20" tries "sh dx
    /// 20" before "sh dx". Words after the fourth never affect the match.
    /// </summary>
    UserCmdCfg? GetUserCmdCfg(string msg)
    {
        UserCmdCfg? userCmdCfg = null;
        var split = msg.ToLowerInvariant().Split(' ', '/');

        if (split.Length > 3)
            userCmdCfg = _userCmdLookup.GetCmdTag(split[0] + " " + split[1] + " " + split[2] + " " + split[3]);
        if (userCmdCfg == null && split.Length > 2)
            userCmdCfg = _userCmdLookup.GetCmdTag(split[0] + " " + split[1] + " " + split[2]);
        if (userCmdCfg == null && split.Length > 1)
            userCmdCfg = _userCmdLookup.GetCmdTag(split[0] + " " + split[1]);
        if (userCmdCfg == null)
            userCmdCfg = _userCmdLookup.GetCmdTag(split[0]);
        return userCmdCfg;
    }
}

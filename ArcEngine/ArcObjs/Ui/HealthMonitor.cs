/*
 * Collects a health sample of the running server every five seconds, keeps it in a rolling
 * history, and serves views of it to status and API callers. A one-shot timer runs Sample, which
 * re-arms it only after each run ends, so samples never overlap; sampleGate also serializes Sample
 * against Dispose. dataGate guards the history, latest sample, its time and the last sample error
 * read by the snapshot and diagnostics methods. A log4net appender counts error-level events and
 * is reattached whenever logging is reconfigured, guarded by errorGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ArcEngine;
using ArcEngine.Api;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcInterfaces.Ui;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace ArcEngine.ArcObjs.Ui
{
    internal sealed class HealthMonitor : IDisposable
    {
        /// <summary>
        /// Counts every logged event at Error or above through HealthEvents and ignores lower
        /// levels.
        /// </summary>
        private sealed class ErrorAppender : AppenderSkeleton
        {
            protected override void Append(LoggingEvent e)
            {
                if (e.Level >= Level.Error) HealthEvents.Error();
            }
        }
        private readonly object sampleGate = new object();
        private readonly object dataGate = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Process process = Process.GetCurrentProcess();
        private readonly HealthHistory history = new HealthHistory();
        private readonly HealthStatusPolicy statusPolicy = new HealthStatusPolicy();
        private readonly ObjectManager om;
        private readonly Timer timer;
        private readonly Hierarchy logging;
        private readonly object errorGate = new object();
        private ErrorAppender errors;
        private DateTime? errorCaptureStartedUtc;
        private volatile bool stopped;
        private double previousCpu, previousSeconds = -1;
        private string sampleError;
        private HealthSample latestSample;
        /// <summary>
        /// Stays -1 until the first successful sample; StatusSnapshot reports that as infinite age
        /// and SnapshotIfChanged treats it as changed.
        /// </summary>
        private double latestSampleSeconds = -1;
        private bool cpuInitialized;
        internal HealthMonitor(ObjectManager manager)
        {
            om = manager;
            // Null when the repository is not a log4net Hierarchy, in which case error capture is
            // never attached.
            logging = LogManager.GetRepository(typeof(HealthMonitor).Assembly) as Hierarchy;
            if (logging != null)
            {
                logging.ConfigurationChanged += LoggingChanged;
                AttachErrors();
            }
            // Created stopped with no period; it starts at once only when the server is not
            // offline, and each run schedules the next.
            timer = new Timer(Sample, null, Timeout.Infinite, Timeout.Infinite);
            if (!ArcShared.ArcUtils.RecoveryRuntime.IsOffline)
                timer.Change(0, Timeout.Infinite);
        }
        private void LoggingChanged(object sender, EventArgs e) => AttachErrors();
        /// <summary>
        /// Adding is skipped when an appender with this name is already on the root, so repeated
        /// configuration events do not stack copies; a new configuration may drop it, hence the
        /// reattach from LoggingChanged.
        /// </summary>
        private void AttachErrors()
        {
            lock (errorGate)
            {
                if (stopped || logging == null) return;
                if (logging.Root.GetAppender("ARC6 Health errors") != null) return;
                errors = new ErrorAppender { Name = "ARC6 Health errors" };
                errors.ActivateOptions();
                logging.Root.AddAppender(errors);
                if (!errorCaptureStartedUtc.HasValue)
                    errorCaptureStartedUtc = DateTime.UtcNow;
            }
        }
        // Maximum possible elapsed*cores is governed by wall time and the number
        // of usable processors; it cannot exceed 100 percentage points.
        internal static double CpuPercent(double cpuSeconds, double elapsedSeconds, int processors)
        {
            // Average share of all processors used over the interval, clamped to 0..100; zero or
            // negative time or processor count gives 0. Example: 4 CPU seconds over 5 seconds on 4
            // processors gives 100*4/5/4 = 20.
            return elapsedSeconds <= 0 || processors <= 0 ? 0
                : Math.Max(0, Math.Min(100, 100 * cpuSeconds / elapsedSeconds / processors));
        }
        private void Sample(object ignored)
        {
            lock (sampleGate)
            {
                // Dispose sets stopped under this same lock, so a callback already queued when it
                // ran exits here without touching the disposed timer or process.
                if (stopped) return;
                try
                {
                    var row = new HealthSample { Utc = DateTime.UtcNow, Seconds = clock.Elapsed.TotalSeconds };
                    // Resource probes are optional. Their access rights and counter sources
                    // can vary by platform, and connection/history state must not fail with them.
                    try
                    {
                        process.Refresh();
                        row.Threads = process.Threads.Count;
                        row.Handles = process.HandleCount;
                        row.PrivateBytes = process.PrivateMemorySize64;
                        row.WorkingSetBytes = process.WorkingSet64;
                        var cpu = process.TotalProcessorTime.TotalSeconds;
                        // The first sample, and the first after a resource error (which clears
                        // cpuInitialized), has no interval to measure and leaves CpuPercent at its
                        // default; later samples divide CPU time used by stopwatch seconds elapsed
                        // since the last good sample.
                        if (cpuInitialized)
                            row.CpuPercent = CpuPercent(cpu - previousCpu, row.Seconds - previousSeconds,
                                Environment.ProcessorCount);
                        previousCpu = cpu; previousSeconds = row.Seconds; cpuInitialized = true;
                        ThreadPool.GetAvailableThreads(out int available, out int availableIo);
                        ThreadPool.GetMaxThreads(out int maximumWorkers, out int maximumIo);
                        ThreadPool.GetMinThreads(out row.WorkersMinimum, out row.IoMinimum);
                        row.WorkersMaximum = maximumWorkers; row.IoMaximum = maximumIo;
                        // Active counts are maximum minus available, floored at 0; for example
                        // 32767 maximum workers with 32760 available gives 7 active.
                        row.WorkersActive = Math.Max(0, maximumWorkers - available);
                        row.IoActive = Math.Max(0, maximumIo - availableIo);
                    }
                    catch (Exception resourceError) { row.ResourceError = resourceError.GetType().Name; cpuInitialized = false; }
                    try
                    {
                        // TCP counts for this process are optional too; a failure records only the
                        // exception type name.
                        var tcp = HealthTcp.Read(process.Id);
                        row.TcpEstablished = tcp.Established;
                        row.TcpCloseWait = tcp.CloseWait;
                        row.TcpListening = tcp.Listening;
                        row.TcpOther = tcp.Other;
                    }
                    catch (Exception e) { row.TcpError = e.GetType().Name; }
                    row.QueuedReceiveClients = ArcShared.ArcIo.Telnet.TelnetServer.QueuedReceiveClients;
                    row.ActiveReceiveCallbacks = ArcShared.ArcIo.Telnet.TelnetServer.ActiveReceiveCallbacks;
                    row.InputOverflowDisconnects = ArcShared.ArcIo.Telnet.TelnetServer.InputOverflowDisconnects;
                    // The command dispatcher snapshots have no try of their own, so an exception
                    // there abandons the whole sample to the outer catch.
                    var commands = om.UserCmdProcessor.Dispatcher.Snapshot();
                    row.CommandsQueued = commands.Queued; row.CommandsActive = commands.Active;
                    row.CommandsCompleted = commands.Completed; row.CommandsFailed = commands.Failed;
                    row.CommandsRejected = commands.Rejected; row.CommandsCancelled = commands.Cancelled;
                    var nodeCommands = ArcEngine.ArcCmds.NodeProcessor.NodeCmdProcessor.Snapshot();
                    row.NodeCommandsQueued = nodeCommands.Queued;
                    row.NodeCommandsActive = nodeCommands.Active;
                    row.NodeCommandsCompleted = nodeCommands.Completed;
                    row.NodeCommandsFailed = nodeCommands.Failed;
                    row.NodeCommandsRejected = nodeCommands.Rejected;
                    row.NodeCommandsCancelled = nodeCommands.Cancelled;
                    row.NodeCommandOldestQueuedMilliseconds = nodeCommands.OldestQueuedMilliseconds;
                    // A failure here sets ConnectionError, which skips status evaluation below and
                    // makes ReadDiagnostics refuse every route except system metrics.
                    try { Connections(row); } catch (Exception e) { row.ConnectionError = e.GetType().Name; }
                    try
                    {
                        // Elements 0 to 3 are stored as DX, CW/RTTY, FT and other skimmer rates
                        // for the sample's minute, and the total sums the whole array.
                        var rates = om.Caches.Dx.HealthRates.Rates(HealthRateWindow.Minute(row.Utc));
                        row.DxPerMinute = rates[0];
                        row.CwRttyPerMinute = rates[1];
                        row.FtPerMinute = rates[2];
                        row.OtherSkimmerPerMinute = rates[3];
                        row.TotalDxPerMinute = rates.Sum();
                    }
                    catch (Exception) { /* Spot rate is optional; do not block health */ }
                    if (row.ConnectionError == null)
                        statusPolicy.Evaluate(row, om.ArcServerCfg.HealthMonitor);
                    // The row goes into history and a separate copy becomes latestSample for
                    // ReadDiagnostics; a successful sample clears any earlier error.
                    lock (dataGate)
                    {
                        history.Add(row);
                        latestSample = row.Copy();
                        latestSampleSeconds = row.Seconds;
                        sampleError = null;
                    }
                }
                catch (Exception e)
                {
                    // The previous latestSample and history stay in place, but the recorded error
                    // makes ReadDiagnostics return null and SnapshotIfChanged return a full
                    // snapshot.
                    lock (dataGate) { sampleError = e.GetType().Name; }
                }
                finally
                {
                    // The next run is due five seconds after this one finishes, so the real
                    // interval is five seconds plus sampling time; once stopped, the timer is not
                    // touched.
                    if (!stopped)
                        timer.Change(5000, Timeout.Infinite);
                }
            }
        }
        internal static bool IsFeed(ClientIoCfg cfg)
            => ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(cfg);

        /// <summary>
        /// Exactly three node states count as peers here and five as users in IsUser; any other
        /// state is counted as neither.
        /// </summary>
        internal static bool IsPeer(ConnectStateType state)
            => state == ConnectStateType.ArxNode || state == ConnectStateType.PcxxNode
            || state == ConnectStateType.Pc92Node;

        internal static bool IsUser(ConnectStateType state)
            => state == ConnectStateType.TelnetUser || state == ConnectStateType.ArxClient
              || state == ConnectStateType.AgwBpqUser || state == ConnectStateType.PcxxUser
              || state == ConnectStateType.Pc92User;

        /// <summary>
        /// Builds one upstream entry per configured feed or peer-type client, keyed by
        /// configuration Id, then walks the live connections to fill in work queues, connection and
        /// readiness for matching entries, and to count users, peers and pending logins among the
        /// other connected sessions.
        /// </summary>
        private void Connections(HealthSample row)
        {
            int users = 0, peers = 0, pending = 0;
            var upstreams = new Dictionary<Guid, HealthFeed>();
            foreach (var cfg in om.ArcServerCfg.IoDevices.Client.List.ToArray())
            {
                bool feed = IsFeed(cfg);
                bool peer = cfg.Type == ClientIoType.Ar6Node || cfg.Type == ClientIoType.PCxx
                    || cfg.Type == ClientIoType.Arc4Active || cfg.Type == ClientIoType.Arc4Passive;
                // Only feeds and the four peer client types get an entry; a client that is both is
                // treated as a feed, since IsPeer is set to !feed.
                if (!feed && !peer) continue;
                upstreams[cfg.Id] = new HealthFeed {
                    Id = cfg.Id, IsPeer = !feed, Name = cfg.ConnectTo + " (" + cfg.Port + ")",
                    Enabled = cfg.Enabled,
                    ConfigurationKey = cfg.Type + "|" + cfg.IpAddress + "|" + cfg.Port + "|" + cfg.ConnectAs
                };
            }
            foreach (var pair in om.ThisNode.ArcConnects)
            {
                var arc = pair.Value;
                var io = arc.Io; if (io == null || io.IoCfg == null) continue;
                var client = io.IoCfg as ClientIoCfg;
                if (client != null && upstreams.TryGetValue(client.Id, out var feed))
                {
                    var work = ArcEngine.ArcCmds.NodeProcessor.NodeCmdProcessor.SnapshotOwner(arc.NodeWorkOwner);
                    feed.CommandsQueued = work.Queued; feed.CommandsActive = work.Active;
                    feed.OldestQueuedMilliseconds = work.OldestQueuedMilliseconds;
                    if (io.IsConnected)
                    {
                        feed.Connected = true;
                        // Feeds are ready as soon as connected; a peer also needs sign-in, a peer
                        // connect state, and either an Ar6Node link without Pc9x selected, the
                        // legacy Arc4 protocol, or a Pc9x handler reporting the peer ready, where
                        // a missing handler counts as not ready.
                        feed.ProtocolReady = !feed.IsPeer || arc.SignedIn
                            && IsPeer(arc.ConnectState)
                            && (client.Type == ClientIoType.Ar6Node && !arc.ArxPc9xSelected
                                || arc.LegacyArc4Protocol
                                || (om.Pc9x?.PeerHealthReady(arc.Id) ?? false));
                        if (io.ConnectDts > DateTime.MinValue)
                            feed.SessionUtc = io.ConnectDts.ToUniversalTime();
                        var last = arc.HealthLastSpotUtc;
                        // A last spot counts only if it is not earlier than the current session
                        // start and is newer than one already stored, so a spot from before a
                        // reconnect is not shown.
                        if (last.HasValue && (!feed.SessionUtc.HasValue
                            || last.Value >= feed.SessionUtc.Value)
                            && (!feed.LastSpotUtc.HasValue || last.Value > feed.LastSpotUtc.Value))
                            feed.LastSpotUtc = last;
                    }
                }
                if (!io.IsConnected || IsFeed(client)) continue;
                if (!arc.SignedIn) { pending++; continue; }
                if (IsPeer(arc.ConnectState)) peers++;
                else if (IsUser(arc.ConnectState)) users++;
            }
            row.Users = users; row.Peers = peers; row.PendingLogins = pending;
            row.Upstreams = upstreams.Values.OrderBy(f => f.Name).ToArray();
            row.Feeds = row.Upstreams.Where(f => !f.IsPeer).ToArray();
            row.EnabledFeeds = row.Feeds.Count(f => f.Enabled);
            // Only feeds that are both enabled and connected count, so a connected but disabled
            // feed is left out.
            row.ConnectedFeeds = row.Feeds.Count(f => f.Enabled && f.Connected);
        }
        /// <summary>
        /// Returns null, meaning nothing new, only when the caller already holds the latest sample
        /// time, the last sample succeeded, and that sample is at most 15 seconds old; a caller at
        /// 120.0 with the clock at 130 gets null, at 136 a full snapshot.
        /// </summary>
        internal HealthData SnapshotIfChanged(double lastSampleSeconds)
        {
            lock (dataGate)
            {
                if (latestSampleSeconds == lastSampleSeconds && sampleError == null
                    && latestSampleSeconds >= 0 && clock.Elapsed.TotalSeconds - latestSampleSeconds <= 15) return null;
            }
            return Snapshot();
        }
        internal HealthData Snapshot()
        {
            var row = new HealthData
            {
                Call = om.ThisNode.Call,
                Version = ArcShared.ArcUtils.UtilsVersion.LongVersion,
                ProcessId = process.Id, Uptime = om.Timers.GetUptime,
                ObservedUtc = DateTime.UtcNow
            };
            lock (dataGate)
            {
                row.History = history.Copy();
                // Current is the newest history entry, with age 0 when there is none; the windows
                // cover the last 300, 900 and 3600 stopwatch seconds.
                row.Current = row.History.LastOrDefault();
                row.SampleAgeSeconds = row.Current == null ? 0 : Math.Max(0,
                    clock.Elapsed.TotalSeconds - row.Current.Seconds);
                row.FiveMinutes = history.Window(clock.Elapsed.TotalSeconds, 300);
                row.FifteenMinutes = history.Window(clock.Elapsed.TotalSeconds, 900);
                row.Hour = history.Window(clock.Elapsed.TotalSeconds, 3600);
                row.PeakThreads = history.PeakThreads;
                row.SampleError = sampleError;
            }
            HealthEvents.Fill(row);
            // True only while the appender registered under the name is this monitor's own
            // instance, not a same-named one added elsewhere.
            row.ErrorCaptureAvailable = logging != null
                && logging.Root.GetAppender("ARC6 Health errors") == errors;
            lock (errorGate) row.ErrorCaptureStartedUtc = errorCaptureStartedUtc;
            row.DxRate = om.Caches.Dx.SpotRate.Rate;
            var classified = om.Caches.Dx.HealthRates.Rates(HealthRateWindow.Minute(row.ObservedUtc));
            row.DxPerMinute = classified[0];
            row.CwRttyPerMinute = classified[1];
            row.FtPerMinute = classified[2];
            row.OtherSkimmerPerMinute = classified[3];
            row.TotalDxPerMinute = classified.Sum();
            HealthStatusPolicy.CurrentStatus(row);
            return row;
        }
        /// <summary>
        /// Returns null when there is no sample, the last sampling failed, or the sample is over 15
        /// seconds old. system-metrics needs only the resource probes; the other routes need
        /// connection data, and an unlisted route returns just the sample time and age.
        /// </summary>
        internal ArcEngine.Api.ApiDiagnostics ReadDiagnostics(string route, DateTime startedUtc)
        {
            HealthSample sample;
            double age;
            lock (dataGate)
            {
                if (latestSample == null || sampleError != null) return null;
                sample = latestSample;
                age = Math.Max(0, clock.Elapsed.TotalSeconds - latestSampleSeconds);
            }
            if (age > 15) return null;
            var result = new ArcEngine.Api.ApiDiagnostics
            {
                SampleUtc = ArcEngine.Api.ApiTime.Utc(sample.Utc),
                SampleAgeSeconds = age
            };
            if (route == "system-metrics")
            {
                if (sample.ResourceError != null) return null;
                result.CpuPercent = sample.CpuPercent;
                result.PrivateBytes = sample.PrivateBytes;
                result.WorkingSetBytes = sample.WorkingSetBytes;
                result.UptimeSeconds = Math.Max(0, (sample.Utc - startedUtc).TotalSeconds);
                return result;
            }
            if (sample.ConnectionError != null) return null;
            switch (route)
            {
                case "users":
                    result.ConnectedUsers = sample.Users;
                    result.PendingLogins = sample.PendingLogins;
                    break;
                case "connections":
                    result.ConnectedPeers = sample.Peers; break;
                case "feeds":
                    result.EnabledFeeds = sample.EnabledFeeds;
                    result.ConnectedFeeds = sample.ConnectedFeeds;
                    result.CwRttyPerMinute = sample.CwRttyPerMinute;
                    result.FtPerMinute = sample.FtPerMinute;
                    result.OtherSkimmerPerMinute = sample.OtherSkimmerPerMinute;
                    // At most 128 feeds are returned, with names cut to 128 characters, and
                    // Truncated flags that more existed.
                    result.Truncated = sample.Feeds.Length > 128;
                    result.Feeds = sample.Feeds.Take(128).Select(feed => new ArcEngine.Api.ApiDiagnosticFeed {
                        Id = feed.Id.ToString("D"),
                        Name = feed.Name.Length > 128 ? feed.Name.Substring(0, 128) : feed.Name,
                        Enabled = feed.Enabled, Connected = feed.Connected,
                        SessionUtc = feed.SessionUtc.HasValue ? ArcEngine.Api.ApiTime.Utc(feed.SessionUtc.Value) : null,
                        LastSpotUtc = feed.LastSpotUtc.HasValue ? ArcEngine.Api.ApiTime.Utc(feed.LastSpotUtc.Value) : null
                    }).ToArray();
                    break;
            }
            return result;
        }
        /// <summary>
        /// A lighter view holding only the latest sample, error and event counts, without history;
        /// age is infinite before the first successful sample.
        /// </summary>
        internal HealthData StatusSnapshot()
        {
            var row = new HealthData();
            lock (dataGate)
            {
                row.Current = latestSample?.Copy(); row.SampleError = sampleError;
                row.SampleAgeSeconds = latestSampleSeconds < 0 ? double.PositiveInfinity
                    : Math.Max(0, clock.Elapsed.TotalSeconds - latestSampleSeconds);
            }
            HealthEvents.Fill(row);
            HealthStatusPolicy.CurrentStatus(row);
            return row;
        }
        public void Dispose()
        {
            // Taking sampleGate waits for any running sample to finish; a second Dispose returns
            // at once.
            lock (sampleGate)
            {
                if (stopped) return;
                stopped = true;
                timer.Dispose();
                process.Dispose();
            }
            if (logging != null)
            {
                logging.ConfigurationChanged -= LoggingChanged;
                // stopped is already true, so AttachErrors cannot add the appender back after it
                // is removed here.
                lock (errorGate)
                {
                    if (errors != null) { logging.Root.RemoveAppender(errors); errors.Close(); }
                }
            }
        }
    }
}

/*
 * Turns a HealthData snapshot into the plain-text sections of a health display. Header gives
 * identity, uptime and an overall status line, and Report joins it with the activity, connections,
 * resources, maintenance and details sections in that fixed order. Small helpers turn nullable
 * values into invariant-culture strings or an "Unavailable" wording, so a missing measurement
 * never shows as zero. Ages are measured against the snapshot's ObservedUtc, not the wall clock,
 * so a saved report still describes the moment it was captured. The section methods read d.Current
 * without checking it, so callers need a current sample first, as Report ensures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ArcInterfaces.Ui;

namespace ArcServer.ArcForms
{
    internal static class HealthText
    {
        /// <summary>
        /// Formats with one decimal in the invariant culture, so 3.456 becomes "3.5"; null gives
        /// "Unavailable" rather than "0.0".
        /// </summary>
        private static string Number(double? v)
        {
            return v.HasValue ? v.Value.ToString("0.0", CultureInfo.InvariantCulture) : "Unavailable";
        }

        private static string Count(int? v)
        {
            return v.HasValue ? v.Value.ToString(CultureInfo.InvariantCulture) : "Unavailable";
        }

        /// <summary>
        /// The three-part format forces an explicit sign on positive values: 12 gives "+12", -3
        /// gives "-3" and 0 gives "0". Null means the window lacked enough history to compute a
        /// change.
        /// </summary>
        private static string Change(long? v)
        {
            return v.HasValue ? v.Value.ToString("+0;-0;0", CultureInfo.InvariantCulture) : "Unavailable (insufficient history)";
        }

        /// <summary>
        /// Divides by 2^20 bytes, so 5242880 becomes "5.0 MiB".
        /// </summary>
        private static string MiB(long v)
        {
            return (v / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB";
        }

        /// <summary>
        /// Measures against the supplied time rather than the clock. A timestamp later than now
        /// clamps to "0s ago". Below a minute the seconds are truncated, below an hour the whole
        /// minutes are used (150s gives "2m ago"), and beyond that hours get one decimal (5400s
        /// gives "1.5h ago").
        /// </summary>
        internal static string Age(DateTime? utc, DateTime now)
        {
            if (!utc.HasValue) return "Not yet observed";
            double seconds = Math.Max(0, (now - utc.Value).TotalSeconds);
            if (seconds < 60) return ((int)seconds).ToString() + "s ago";
            if (seconds < 3600) return ((int)(seconds / 60)).ToString() + "m ago";
            return (seconds / 3600).ToString("0.0", CultureInfo.InvariantCulture) + "h ago";
        }

        /// <summary>
        /// Marks a window whose statistics cover less history than the full window length.
        /// </summary>
        private static string Partial(HealthWindow w)
        {
            return w.Partial ? " (partial)" : "";
        }

        internal static string Header(HealthData d)
        {
            return Header(d, 0);
        }

        /// <summary>
        /// elapsedSeconds lets a caller advance uptime and sample age between snapshots without
        /// fetching new data.
        /// </summary>
        internal static string Header(HealthData d, double elapsedSeconds)
        {
            return Header(d, elapsedSeconds, null);
        }

        /// <summary>
        /// The snapshot's status is shown only if a current sample exists, there is no sampling or
        /// connection error, and sample age plus clamped elapsed time is at most 15s. For example,
        /// a sample age of 10 with 6 seconds elapsed gives 16, which shows as Unknown.
        /// </summary>
        internal static HealthStatus DisplayStatus(HealthData d, double elapsedSeconds)
        {
            return d != null && d.Current != null && d.SampleError == null && d.Current.ConnectionError == null && d.SampleAgeSeconds + Math.Max(0, elapsedSeconds) <= 15 ? d.Status : HealthStatus.Unknown;
        }

        /// <summary>
        /// Identity and uptime always come from d. When currentStatus is supplied, the status lines
        /// come from that fresher snapshot instead.
        /// </summary>
        internal static string Header(HealthData d, double elapsedSeconds, HealthData currentStatus)
        {
            if (d == null) return "Health information is not available yet.";
            // Clamping keeps a negative elapsed value from winding uptime or sample age backwards.
            elapsedSeconds = Math.Max(0, elapsedSeconds);
            string text = d.Call + "  |  " + d.Version + "\r\n" +
                "Uptime: " + d.Uptime.Add(TimeSpan.FromSeconds(elapsedSeconds)).ToString("dd\\.hh\\:mm\\:ss");
            HealthData status = currentStatus ?? d;
            // Without a first sample, only the identity and uptime lines can be shown.
            if (status.Current == null) return text + "\r\nWaiting for first sample";

            // A separately supplied status snapshot is treated as already current, so its own
            // sample age is used without adding the elapsed time.
            double displayElapsedSeconds = currentStatus == null ? elapsedSeconds : 0;
            double ageSeconds = status.SampleAgeSeconds + displayElapsedSeconds;
            // Uses the same 15-second limit as DisplayStatus, so the stale notice appears exactly
            // when age alone forces Unknown.
            if (ageSeconds > 15) text += "\r\nHealth samples are stale";
            if (status.SampleError != null) text += "\r\nSampling unavailable: " + status.SampleError;

            // Repeats the DisplayStatus conditions so the reason text is replaced whenever the
            // status word shows Unknown. The two checks must be changed together.
            bool displayUnknown = ageSeconds > 15 || status.SampleError != null || status.Current.ConnectionError != null;
            return text + "\r\n" + DisplayStatus(status, displayElapsedSeconds) +
                ": " + (displayUnknown ? "Health connection information is unavailable or stale" : status.StatusReason);
        }

        /// <summary>
        /// Warming up is flagged while uptime is under 10 minutes, because the rates cover the last
        /// 10 completed minutes. The other-skimmer line appears only when that rate is above zero.
        /// </summary>
        internal static string Activity(HealthData d)
        {
            return "Logged-in users: " + Count(d.Current.Users) + "\r\n" +
                "Connected peers: " + Count(d.Current.Peers) + "\r\n" +
                "Rates: last 10 completed minutes" + (d.Uptime.TotalMinutes < 10 ? " (warming up)" : "") + "\r\n" +
                "DX/min: " + Number(d.DxPerMinute) + "\r\n" +
                "RBN CW/RTTY DX/min: " + Number(d.CwRttyPerMinute) + "\r\n" +
                "RBN FT Modes DX/min: " + Number(d.FtPerMinute) + (d.OtherSkimmerPerMinute > 0 ? ("\r\nOther skimmer DX/min: " + Number(d.OtherSkimmerPerMinute)) : "") + "\r\n" +
                "Total DX/min: " + Number(d.TotalDxPerMinute);
        }

        /// <summary>
        /// "(since start)" is shown while uptime is under 15 minutes, since the 15-minute count
        /// then covers the whole run. A connection error is appended after the counts rather than
        /// replacing them.
        /// </summary>
        internal static string Connections(HealthData d)
        {
            HealthSample current = d.Current;
            return "RBN Feeds: " + Count(current.ConnectedFeeds) + " connected / " + Count(current.EnabledFeeds) + " enabled\r\n" +
                "TCP established: " + Count(current.TcpEstablished) + "\r\n" +
                "Pending logins: " + Count(current.PendingLogins) + "\r\n" +
                "Disconnects, last 15m: " + d.Disconnects15Minutes.ToString() +
                (d.Uptime.TotalMinutes < 15 ? " (since start)" : "") +
                (current.ConnectionError == null ? "" : "\r\nConnection sample unavailable: " + current.ConnectionError);
        }

        /// <summary>
        /// A resource sampling error replaces the entire section. The percent sign is added only
        /// when a CPU value exists, so "Unavailable" never gets a "%".
        /// </summary>
        internal static string Resources(HealthData d)
        {
            HealthSample current = d.Current;
            if (current.ResourceError != null) return "Resource sample unavailable: " + current.ResourceError;
            return "Threads: " + current.Threads.ToString() + "  |  peak observed: " + d.PeakThreads.ToString() + "\r\n" +
                "Thread average 5m: " + Number(d.FiveMinutes.ThreadAverage) + Partial(d.FiveMinutes) + "\r\n" +
                "Private memory: " + MiB(current.PrivateBytes) + "\r\n" +
                "Physical memory: " + MiB(current.WorkingSetBytes) + "\r\n" +
                "CPU: " + Number(current.CpuPercent) + (current.CpuPercent.HasValue ? "%" : "") + "  |  5m avg: " + Number(d.FiveMinutes.CpuAverage) + (d.FiveMinutes.CpuAverage.HasValue ? "%" : "") + Partial(d.FiveMinutes) + "\r\n" +
                "Handles: " + current.Handles.ToString();
        }

        /// <summary>
        /// Lists only operations with an active count above zero. "Rows written" appears only after
        /// a successful save. The purge entry is found by the exact name "DX purge"; if that entry
        /// is absent or has never completed, "Not yet observed" is shown.
        /// </summary>
        internal static string Maintenance(HealthData d)
        {
            StringBuilder b = new StringBuilder();
            HealthOperation[] active = d.Operations.Where(o => o.Active > 0).ToArray();
            if (active.Length == 0) b.AppendLine("No tracked operation running");
            foreach (HealthOperation row in active)
                b.AppendLine(row.Name + ": running " + row.ElapsedSeconds.ToString("0", CultureInfo.InvariantCulture) + "s");
            b.AppendLine("Last successful history save: " + Age(d.LastSaveSuccessUtc, d.ObservedUtc));
            if (d.LastSaveSuccessUtc.HasValue) b.AppendLine("Rows written: " + d.LastSaveRows.ToString());
            HealthOperation purge = d.Operations.FirstOrDefault(o => o.Name == "DX purge");
            b.AppendLine("Last DX purge: " + (purge == null || !purge.CompletedUtc.HasValue ? "Not yet observed" : purge.Result + ", " + Age(purge.CompletedUtc, d.ObservedUtc)));
            // When error capture is unavailable, the 15-minute count is replaced by a notice, so
            // it is not shown as a real zero.
            b.Append("Errors, last 15m: " + (d.ErrorCaptureAvailable ? d.Errors15Minutes.ToString(CultureInfo.InvariantCulture) : "Unavailable (capture unavailable)") + "\r\n" +
                "Last error: " + Age(d.LastErrorUtc, d.ObservedUtc));
            return b.ToString();
        }

        internal static string Details(HealthData d)
        {
            HealthSample c = d.Current;
            StringBuilder b = new StringBuilder();
            b.AppendLine("Thread average 1h: " + Number(d.Hour.ThreadAverage) + Partial(d.Hour));
            // The change is widened to long? so the shared Change formatter and its "insufficient
            // history" wording apply.
            b.AppendLine("Threads, 15m change: " + Change(d.FifteenMinutes.ThreadChange == null ? (long?)null : d.FifteenMinutes.ThreadChange.Value) + Partial(d.FifteenMinutes));
            b.AppendLine("Handles, 1h change: " + Change(d.Hour.HandleChange == null ? (long?)null : d.Hour.HandleChange.Value) + Partial(d.Hour));
            // Uses a signed one-decimal MiB format, so -2097152 bytes becomes "-2.0 MiB".
            b.AppendLine("Private memory, 1h change: " + (d.Hour.PrivateBytesChange.HasValue ? ((d.Hour.PrivateBytesChange.Value / 1048576.0).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " MiB") : "Unavailable (insufficient history)") + Partial(d.Hour));
            // Pool figures come from the resource sample, so a resource error hides all three pool
            // lines.
            b.AppendLine("Thread-pool active: " + (c.ResourceError == null ? c.WorkersActive.ToString() + " workers / " + c.IoActive + " I/O" : "Unavailable"));
            b.AppendLine("Pool workers min / max: " + (c.ResourceError == null ? c.WorkersMinimum + " / " + c.WorkersMaximum : "Unavailable"));
            b.AppendLine("Pool I/O min / max: " + (c.ResourceError == null ? c.IoMinimum + " / " + c.IoMaximum : "Unavailable"));
            b.AppendLine("Pool limits are effective settings, not current or idle thread counts.");
            b.AppendLine("Telnet receive: " + c.QueuedReceiveClients + " queued clients / " + c.ActiveReceiveCallbacks + " active callbacks (all listeners)");
            b.AppendLine("Input-overflow disconnects since start: " + c.InputOverflowDisconnects);
            // The limits in this line and in the node line are literal text, not values read from
            // the sample.
            b.AppendLine("User commands: " + c.CommandsQueued + " queued / " + c.CommandsActive + " active (limits: 8 active, 1024 outstanding, 32 per connection)");
            b.AppendLine("Commands finished / failed / rejected / cancelled since start: " + c.CommandsCompleted + " / " + c.CommandsFailed + " / " + c.CommandsRejected + " / " + c.CommandsCancelled);
            b.AppendLine("Node/RBN commands: " + c.NodeCommandsQueued + " queued / " + c.NodeCommandsActive + " active; oldest queued " + c.NodeCommandOldestQueuedMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms (limits: 8 active, 8192 outstanding, 256 per connection)");
            b.AppendLine("Node/RBN finished / failed / rejected / cancelled since start: " + c.NodeCommandsCompleted + " / " + c.NodeCommandsFailed + " / " + c.NodeCommandsRejected + " / " + c.NodeCommandsCancelled);
            b.AppendLine("Slow user activity, last 15m (0.25s+): " + d.SlowActivities15Minutes + (d.Uptime.TotalMinutes < 15 ? " (since start)" : ""));
            // A slow activity with no recorded call or name still prints, showing "(unknown)" in
            // those positions.
            b.AppendLine("Last slow user activity: " + (!d.LastSlowActivityUtc.HasValue ? "Not yet observed" : (d.LastSlowActivityCall ?? "(unknown)") + " / " + (d.LastSlowActivityName ?? "(unknown)") + " / " + d.LastSlowActivitySeconds.ToString("0.000", CultureInfo.InvariantCulture) + "s / " + Age(d.LastSlowActivityUtc, d.ObservedUtc)));
            b.AppendLine("Finished includes failed commands; receive counts are instantaneous observations, not rates.");
            b.AppendLine("DX history since start: " + d.HistoryQueries + " requests / " + d.HistoryCacheHits + " cache / " + d.HistoryDatabaseQueries + " database / " + d.HistoryFailures + " failed");
            if (d.LastSlowHistory != null)
            {
                HistoryQuerySample h = d.LastSlowHistory;
                b.AppendLine("Last slow DX history: " + h.Call + " / " + h.Path + " / " + h.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "s / " + Age(h.Utc, d.ObservedUtc));
                b.AppendLine("Requested / cache rows / matches / returned: " + h.Requested + " / " + h.CachedRows + " / " + h.Matches + " / " + h.Returned + "; " + (h.Success ? "completed" : "failed"));
                // Phase timings are stored in seconds and printed as milliseconds with one
                // decimal, so 0.0123 becomes "12.3".
                b.AppendLine(string.Format(CultureInfo.InvariantCulture, "History phases (ms): wait {0:F1}; select {1:F1}; copy {2:F1}; save {3:F1}; SQL {4:F1}; format {5:F1}; output {6:F1}", h.CacheWaitSeconds * 1000, h.SelectSeconds * 1000, h.CopySeconds * 1000, h.SaveSeconds * 1000, h.SqlSeconds * 1000, h.FormatSeconds * 1000, h.OutputSeconds * 1000));
            }
            else
            {
                b.AppendLine("Slow DX history (0.25s+): not yet observed");
            }
            b.AppendLine("History detail logs suppressed: " + d.HistoryDetailLogsSuppressed + " (1s+ details limited to one per 10s; counters include all requests)");
            b.AppendLine("TCP 15m average: " + Number(d.FifteenMinutes.TcpAverage) + " / peak: " + Count(d.FifteenMinutes.TcpPeak) + Partial(d.FifteenMinutes));
            b.AppendLine("TCP listening: " + Count(c.TcpListening) + "; CLOSE_WAIT: " + Count(c.TcpCloseWait) + "; other states: " + Count(c.TcpOther));
            if (c.TcpError != null) b.AppendLine("TCP sample unavailable: " + c.TcpError);
            b.AppendLine("TCP counts include only this process (IPv4 + IPv6).");
            b.AppendLine("Active pool work can be waiting; it is not a count of CPU-running threads.");
            b.AppendLine("Rates count accepted cache additions before user filters; DX/min excludes skimmer spots.");
            b.AppendLine("RBN labels group skimmer-origin spots by mode, regardless of connection.");
            b.AppendLine("Error capture started UTC: " + (!d.ErrorCaptureStartedUtc.HasValue ? "Unavailable" : d.ErrorCaptureStartedUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            b.AppendLine("Earlier startup errors are excluded; check ArcServer.log.");
            b.AppendLine();
            b.AppendLine("Feed activity (valid spot syntax, band and time; before duplicate/filter rejection):");
            // Each feed's last-spot age is measured against the snapshot time, like every other
            // age here.
            foreach (HealthFeed feed in c.Feeds)
                b.AppendLine(feed.Name + ": " + (feed.Connected ? "connected" : "disconnected") + (feed.Enabled ? "" : " / disabled in setup") + "; last spot " + Age(feed.LastSpotUtc, d.ObservedUtc));
            // An empty feed list reads as "Unavailable" when the connection sample failed, and as
            // "no feeds" otherwise.
            if (c.Feeds.Length == 0) b.AppendLine(c.ConnectionError == null ? "No configured or active feeds" : "Unavailable");
            b.AppendLine();
            b.AppendLine("Last operation results:");
            foreach (HealthOperation o in d.Operations)
            {
                b.AppendLine(o.Name + ": " + (o.CompletedUtc.HasValue ? o.Result + ", " + Age(o.CompletedUtc, d.ObservedUtc) : "No completion yet"));
                // Duration is printed only for completed operations with nothing running; the
                // elapsed time of a running operation appears in the maintenance section instead.
                if (o.CompletedUtc.HasValue && o.Active == 0) b.AppendLine("Duration: " + o.ElapsedSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
            }
            b.AppendLine();
            b.AppendLine("Samples every 5s; averages and peaks are sampled observations. Partial windows include only available history; missed intervals are not zero-filled.");
            b.Append("Statistics reset on process restart. ERROR/FATAL events are counted; routine WARN rejections and reconnects are excluded. No fixed thread alarm threshold.");
            return b.ToString();
        }

        /// <summary>
        /// With no data or no current sample, this returns the header alone, which already explains
        /// the missing information. The header uses zero elapsed time, so the report matches the
        /// captured moment.
        /// </summary>
        internal static string Report(HealthData d)
        {
            if (d == null || d.Current == null) return Header(d);
            return Header(d) +
                "\r\nPID: " + d.ProcessId +
                "\r\nCaptured UTC: " + d.ObservedUtc.ToString("o") +
                "\r\n\r\nACTIVITY\r\n" + Activity(d) +
                "\r\n\r\nCONNECTIONS\r\n" + Connections(d) +
                "\r\n\r\nRESOURCES\r\n" + Resources(d) +
                "\r\n\r\nMAINTENANCE\r\n" + Maintenance(d) +
                "\r\n\r\nDETAILS\r\n" + Details(d);
        }
    }
}

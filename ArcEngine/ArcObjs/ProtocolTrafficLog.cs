/*
 * Redacts, bounds and appends protocol frames to a dedicated size-rolled log file with its own
 * log4net repository, kept apart from the main server log. Callers can gate a frame with
 * AdmitCapture against a shared rate budget and shrink it with BoundCapture. They can clean it
 * with SanitizeText or, for XML frames, with SanitizeArx. Write builds the appender on first use
 * and appends one escaped line per frame under a single lock. Any appender or write failure sets a
 * shared flag that stops all further capture, and StatusText reports that flag and whether the
 * logger exists.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using log4net;
using log4net.Appender;
using log4net.Config;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcIo.Tcp;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcObjs {
    /// <summary>
    /// Specialized bounded trace for exact ARC ↔ PCXX/ARX frames. Captured
    /// frames are credential-redacted before they are written.
    /// </summary>
    public static class ProtocolTrafficLog {
        static readonly object Sync = new object();
        static volatile ILog logger;
        /// <summary>
        /// Set by the appender error handler or by a failing Write and never cleared in this class,
        /// so capture stays off until restart.
        /// </summary>
        static volatile bool failed;
        /// <summary>
        /// Matches a credential keyword followed by ':' or '=' or whitespace and then one non-space
        /// token, so "password: abc" becomes "password=[redacted]"; the 50 ms timeout bounds the
        /// scan of huge text.
        /// </summary>
        static readonly Regex Credentials = new Regex(
            @"(?i)\b(password|passwd|secret|token|apikey|accesskey|credential|pwd)\b\s*(?:[:=]\s*|\s+)\S+",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        /// <summary>
        /// Keyword-only variant used to decide whether a command mentions a credential at all,
        /// whatever follows it.
        /// </summary>
        static readonly Regex SensitiveCommand = new Regex(
            @"(?i)\b(password|passwd|secret|token|apikey|accesskey|credential|pwd)\b",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        internal const int MaxCaptureCharacters = 4096;
        /// <summary>
        /// Shared by every capture; AdmitCapture charges it with each frame's length capped at
        /// MaxCaptureCharacters, so a huge frame costs no more than 4096.
        /// </summary>
        static readonly ByteRateBudget CaptureBudget = new ByteRateBudget(262144d,
            524288d);
        /// <summary>
        /// Counts frames refused by the budget since the last report; it is incremented lock-free
        /// and read and reset by Write.
        /// </summary>
        static long suppressedCapture;
        static double nextSuppressionReport;
        /// <summary>
        /// Only the first appender error is logged to the class's main logger; it sets failed,
        /// which Write checks right after activating the appender.
        /// </summary>
        sealed class CaptureErrorHandler : log4net.Core.IErrorHandler {
            public void Error(string message) {
                Error(message, null, log4net.Core.ErrorCode.GenericFailure);
            }
            public void Error(string message, Exception exception) {
                Error(message, exception, log4net.Core.ErrorCode.GenericFailure);
            }
            public void Error(string message, Exception exception, log4net.Core.ErrorCode code) {
                if (failed) return;
                failed = true;
                LogManager.GetLogger(typeof(ProtocolTrafficLog))
                    .Error("Protocol capture unavailable: " + message, exception);
            }
        }

        internal static bool AdmitCapture(string message) {
            // Seconds from the monotonic stopwatch, so wall-clock changes don't affect the budget;
            // a null message costs zero.
            double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            bool admitted = CaptureBudget.TryConsume(
                Math.Min(MaxCaptureCharacters, (message ?? "").Length), now);
            // A refused frame is only counted, and Write later reports the total as one warning
            // line.
            if (!admitted) System.Threading.Interlocked.Increment(ref suppressedCapture);
            return admitted;
        }

        internal static string BoundCapture(string message, string configuredSecret) {
            if (message == null) return string.Empty;
            // A secret longer than the window can't be replaced within the bounded slice, so the
            // whole capture is dropped.
            if (!string.IsNullOrEmpty(configuredSecret) && configuredSecret.Length > MaxCaptureCharacters)
                return "[capture omitted: configured secret exceeds bounded redaction window]";
            int window = string.IsNullOrEmpty(configuredSecret) ? 0 : configuredSecret.Length;
            // The slice reaches past the limit by the secret's length so a secret straddling the
            // cut is still replaced. Example: with a 10-char secret and a 5000-char message, 4106
            // chars are taken, the secret is replaced, then the result is cut to 4096 and marked.
            string safe = message.Substring(0, Math.Min(message.Length, MaxCaptureCharacters + window));
            if (!string.IsNullOrEmpty(configuredSecret))
                safe = safe.Replace(configuredSecret, "[redacted]");
            if (message.Length <= MaxCaptureCharacters) return safe;
            return safe.Substring(0, Math.Min(safe.Length, MaxCaptureCharacters)) +
                " [capture truncated; original protocol frame unchanged]";
        }

        internal static string SanitizeText(string message, string configuredSecret) {
            string safe = message == null ? string.Empty : message;
            // The configured secret is replaced literally first, so it is hidden even with no
            // keyword before it; the keyword scan then runs on the result.
            if (!string.IsNullOrEmpty(configuredSecret))
                safe = safe.Replace(configuredSecret, "[redacted]");
            try {
                return Credentials.Replace(safe, "$1=[redacted]");
            } catch (RegexMatchTimeoutException) {
                return "[credential scan timed out; frame omitted]";
            }
        }

        internal static string SanitizeCommandForWarning(string command, string configuredSecret) {
            try {
                // Any keyword mention hides the whole command, whatever form its value takes.
                if (SensitiveCommand.IsMatch(command ?? string.Empty))
                    return "[credential command redacted]";
            } catch (RegexMatchTimeoutException) {
                return "[credential scan timed out; command omitted]";
            }
            string safe = SanitizeText(command, configuredSecret);
            // Commands without keywords are still secret-replaced, cut to 80 characters and
            // escaped onto one line.
            return Line(safe.Substring(0, Math.Min(safe.Length, 80)));
        }

        public static string FilePath {
            get { return Path.Combine(ServerDataRuntime.LogRoot, "ProtocolTraffic.log"); }
        }

        /// <summary>
        /// Create only the file which the viewer opens. No log4net appender,
        /// repository, rotation policy, or capture handle is constructed here.
        /// </summary>
        public static void EnsureFileForViewer() {
            string path = FilePath;
            if (File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try {
                // CreateNew fails if the file appeared after the check; the share flags let the
                // appender and the viewer open it at the same time.
                using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete)) {
                }
            } catch (IOException) {
                // An IOException is tolerated when another writer created the file first, and
                // rethrown otherwise.
                if (!File.Exists(path)) throw;
            }
        }

        public static string StatusText {
            get {
                if (failed) return "Unavailable; see ArcServer.log. Restart after correcting the cause.";
                return logger == null ? "Waiting for selected protocol traffic" : "Ready (file opened)";
            }
        }

        internal static void Write(string protocol, string peer, Guid connection, bool inbound, string message,
            bool sent, LogFileCfg policy) {
            // The lock serialises lazy setup, the suppression report and each line, so frames from
            // concurrent connections never interleave.
            lock (Sync) {
                if (failed) return;
                try {
                    if (logger == null) {
                        // Rotation size is clamped to 1..1024 MB (default 10 without a policy) and
                        // backups to 1..100 (default 5); a configured 0 becomes 1. Only the policy
                        // passed to the first successful call is used.
                        int maxMegabytes = Math.Max(1, Math.Min(1024, policy == null ? 10 : policy.ProtocolRotationFileMegabytes));
                        int backups = Math.Max(1, Math.Min(100, policy == null ? 5 : policy.ProtocolRotationBackupCount));
                        Directory.CreateDirectory(ServerDataRuntime.LogRoot);
                        var rolling = new RollingFileAppender {
                            Name = "ProtocolTraffic", File = FilePath, AppendToFile = true,
                            RollingStyle = RollingFileAppender.RollingMode.Size,
                            MaximumFileSize = maxMegabytes.ToString(CultureInfo.InvariantCulture) + "MB",
                            MaxSizeRollBackups = backups, StaticLogFileName = true, ImmediateFlush = true,
                            Layout = new log4net.Layout.PatternLayout("%utcdate{yyyy-MM-dd HH:mm:ss.fff}Z %message%newline")
                        };
                        rolling.ErrorHandler = new CaptureErrorHandler();
                        rolling.ActivateOptions();
                        if (failed) {
                            rolling.Close();
                            return;
                        }
                        // A separate named repository keeps this appender out of the main log
                        // configuration; if creating it throws, the catch below disables capture.
                        var repository = LogManager.CreateRepository("ARC6.ProtocolTraffic");
                        BasicConfigurator.Configure(repository, rolling);
                        logger = LogManager.GetLogger(repository.Name, "IoTraffic");
                    }
                    double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                    // At most one suppression warning per 30 seconds; Exchange reads and zeroes
                    // the counter in one step, so no refused frame is lost between reports.
                    if (now >= nextSuppressionReport && System.Threading.Interlocked.Read(ref suppressedCapture) > 0) {
                        nextSuppressionReport = now + 30;
                        logger.Warn("Protocol capture resource budget omitted " +
                            System.Threading.Interlocked.Exchange(ref suppressedCapture, 0) +
                            " frames; actual protocol handling unchanged.");
                    }
                    // Outbound frames show TX-FAILED when sent is false; Line escapes peer and
                    // message so each frame is one log line. Write itself does no redaction.
                    logger.Info(protocol + " " + (inbound ? "RX" : (sent ? "TX" : "TX-FAILED")) +
                        " peer=" + Line(peer) + " connection=" + connection.ToString("N") + " | " + Line(message));
                } catch (Exception ex) {
                    failed = true;
                    LogManager.GetLogger(typeof(ProtocolTrafficLog)).Error(
                        "Protocol capture unavailable: " + ex.Message);
                }
            }
        }

        internal static string SanitizeArx(string message) {
            if (string.IsNullOrWhiteSpace(message)) return "[keepalive]";
            try {
                // DTDs are prohibited and no resolver is set, so parsing fetches no external
                // content; documents over a million characters throw and are omitted.
                var settings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 1024 * 1024
                };
                var document = new XmlDocument { XmlResolver = null };
                // A streaming pre-pass rejects nesting deeper than 64 before any DOM is built,
                // which also bounds the tree walk in Redact.
                using (var bounds = new StringReader(message))
                using (var depth = XmlReader.Create(bounds, settings)) {
                    while (depth.Read()) if (depth.Depth > 64) return "[over-depth ARX frame omitted]";
                }
                using (var reader = new StringReader(message))
                using (var xml = XmlReader.Create(reader, settings)) document.Load(xml);
                XmlElement root = document.DocumentElement;
                // A root whose name looks sensitive, such as a login element, hides the whole
                // frame.
                if (Sensitive(root.LocalName)) return "[authentication frame redacted]";
                Redact(root);
                return root.OuterXml;
            } catch (XmlException ex) {
                // The report gives only length and error position, never frame content.
                return "[unparseable ARX frame omitted; chars=" + message.Length +
                    "; line=" + ex.LineNumber + "; position=" + ex.LinePosition + "]";
            } catch (Exception) {
                return "[unparseable ARX frame omitted]";
            }
        }

        static bool Sensitive(string name) {
            // Case-insensitive substring match, so "authCode" matches through "auth"; only "pwd"
            // must be the whole name.
            string value = name.ToLowerInvariant();
            return value.Contains("login") || value.Contains("password") ||
                value.Contains("passwd") || value.Contains("secret") ||
                value.Contains("token") || value.Contains("credential") ||
                value.Contains("auth") || value.Contains("apikey") ||
                value.Contains("accesskey") || value == "pwd";
        }

        static void Redact(XmlElement node) {
            var pending = new System.Collections.Generic.Stack<XmlElement>();
            pending.Push(node);
            while (pending.Count > 0) {
                XmlElement current = pending.Pop();
                foreach (XmlAttribute attribute in current.Attributes)
                    if (Sensitive(attribute.LocalName)) attribute.Value = "[redacted]";
                foreach (XmlNode raw in current.ChildNodes) {
                    if (!(raw is XmlElement child)) continue;
                    if (Sensitive(child.LocalName)) {
                        // RemoveAll clears the child's attributes and children, so nothing beneath
                        // a sensitive element survives, and it is not pushed for further walking.
                        child.RemoveAll(); child.InnerText = "[redacted]";
                    } else pending.Push(child);
                }
            }
        }

        static string Line(string value) {
            var output = new StringBuilder();
            string text = value ?? string.Empty;
            for (int pos = 0; pos < text.Length; pos++) {
                char value2 = text[pos];
                if (value2 == '\r') output.Append("\\r");
                else if (value2 == '\n') output.Append("\\n");
                else if (value2 == '\0') output.Append("\\0");
                else if (char.IsControl(value2) || value2 == '\u2028' || value2 == '\u2029')
                    output.Append("\\u" + ((int)value2).ToString("x4"));
                else output.Append(value2);
            }
            return output.ToString();
        }
    }
}

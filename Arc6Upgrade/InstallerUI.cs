/*
 * Runs setup and maintenance work in a hidden Windows PowerShell child process and turns that
 * process's pipe-tagged output into on-screen status text and readable log summaries.
 * InstallerText switches the console to UTF-8 and supplies invariant stamps and a diagnostic line.
 * UpgradeWorker builds the script that writes all worker output to a log file, and wraps a command
 * in a start description for 64-bit Windows PowerShell. UpgradeProgress is fed worker text through
 * Read, and its fields then drive Running, Heartbeat and Result. UpgradeLogOutcome rewrites a
 * finished log into a summary with a step-timing table and appends a success or failure result
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Arc6Upgrade {
    internal static class InstallerText {
        /// <summary>
        /// Call this before any console output, because text written earlier goes through the
        /// previous writers. UTF8Encoding(false) emits no byte-order mark, so a reader sees content
        /// from the first byte. AutoFlush sends each write out at once instead of holding it in a
        /// buffer.
        /// </summary>
        internal static void InitializeOutput() {
            // Workers may emit service or PowerShell text. Avoid the Windows code
            // page boundary (including CP437) that appeared as mojibake in the UI.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
        }
        /// <summary>
        /// The format is a four-digit year, month, day, a literal T, a 24-hour time with seconds
        /// and a literal Z, with no separators. Stamps therefore sort in time order as plain text
        /// and contain no characters that are invalid in file names.
        /// </summary>
        internal static string UtcStamp(DateTime value) {
            // ProgramData names must be culture and timezone independent.
            return value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Builds one line of pipe-separated key=value fields. Pipes in the time-zone id become
        /// spaces so that the id cannot add a field boundary.
        /// </summary>
        internal static string Diagnostic() {
            var culture = CultureInfo.CurrentCulture;
            return "build=" + typeof(InstallerText).Assembly.GetName().Version
                + "|culture=" + culture.Name
                + "|uiCulture=" + CultureInfo.CurrentUICulture.Name
                + "|calendar=" + culture.DateTimeFormat.Calendar.GetType().Name
                + "|systemCodePage=" + Encoding.Default.CodePage.ToString(CultureInfo.InvariantCulture)
                + "|workerOutput=UTF-8|timezone=" + TimeZoneInfo.Local.Id.Replace("|", " ");
        }
    }

    internal static class UpgradeWorker {
        /// <summary>
        /// Produces a PowerShell single-quoted literal. The ASCII apostrophe and the four Unicode
        /// single-quote characters that PowerShell also accepts as quotes are each doubled, so any
        /// of them inside a path stays literal text. For example, a'b becomes 'a''b'.
        /// </summary>
        private static string Quote(string value) { return "'" + value.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'"; }
        /// <summary>
        /// The script sets Stop as the error preference and dot-sources upgrade-files.ps1 from root
        /// so that its functions, including CompleteInstallationTiming, are in scope. It then runs
        /// the command inside try. A caught error is written out as text and sets result to 1, and
        /// finally records the completion timing. All streams go to the log as UTF-8 at width
        /// 32767, so the pipe-tagged lines that Read and Readable parse are not wrapped. The
        /// command is inserted as raw PowerShell, not quoted.
        /// </summary>
        internal static string TimedCommand(string root, string command, string log) {
            string upgradeFiles = Path.Combine(root, "upgrade-files.ps1");
            // Dot-source in an inner script block so clean-failure exit 0 cannot
            // short-circuit the completion marker. Unexpected exceptions fail.
            return "$ErrorActionPreference='Stop';$result=0;& { . " + Quote(upgradeFiles) + ";try { "
                + command + " } catch { $_ | Out-String -Width 32767;$script:result=1 } finally { CompleteInstallationTiming } } *>&1 | Out-File -LiteralPath "
                + Quote(log) + " -Encoding UTF8 -Width 32767;exit $result";
        }
        /// <summary>
        /// Only builds the start description; the caller launches the process. The prefix forces
        /// UTF-8 console output and limits PSModulePath to the host's own Modules folder before the
        /// command runs. The whole script is passed as Base64 of UTF-16LE bytes, the form
        /// -EncodedCommand expects, so the command needs no command-line quoting.
        /// </summary>
        internal static ProcessStartInfo Create(string root, string command) {
            // Use Sysnative only for this 32-bit Setup process on 64-bit Windows.
            string windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process on 64-bit Windows has System32 redirected to the 32-bit folder. The
            // Sysnative alias bypasses that redirection so the 64-bit powershell.exe starts. In
            // every other case the System folder already matches the process.
            string system = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? Path.Combine(windowsRoot, "Sysnative") : Environment.GetFolderPath(Environment.SpecialFolder.System);
            string helperCommand = "[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);$global:OutputEncoding=[Console]::OutputEncoding;$env:PSModulePath=[IO.Path]::Combine($PSHOME,'Modules');$PSModuleAutoLoadingPreference='All';" + command;
            return new ProcessStartInfo(Path.Combine(system, "WindowsPowerShell\\v1.0\\powershell.exe"),
                "-NoProfile -ExecutionPolicy Bypass -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(helperCommand))) {
                // UseShellExecute must be false for CreateNoWindow to take effect and for a caller
                // to be able to redirect the child's streams.
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetFullPath(root)
            };
        }
    }
    internal static class UpgradeKitPaths {
        /// <summary>
        /// Trailing backslashes are trimmed first so that GetFileName returns the last folder name
        /// instead of an empty string. For example, C:\Kit\Support\ gives C:\Kit, while C:\Kit is
        /// returned unchanged.
        /// </summary>
        internal static string OuterRoot(string supportRoot) {
            string full = Path.GetFullPath(supportRoot).TrimEnd('\\');
            return string.Equals(Path.GetFileName(full), "Support", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(full) : full;
        }
        internal static string SetupPath(string supportRoot) {
            return Path.Combine(OuterRoot(supportRoot), "ARC6-Setup.exe");
        }
        /// <summary>
        /// Accepts exactly three shapes: --advanced alone, --advanced with a rooted path, or
        /// --rollback with a rooted path. No arguments, --rollback alone, a relative path or any
        /// extra argument all give false. The switch comparison is case-sensitive.
        /// </summary>
        internal static bool MaintenanceRequested(string[] args) {
            return (args.Length == 1 || (args.Length == 2 && Path.IsPathRooted(args[1])))
                && (args[0] == "--advanced" || (args.Length == 2 && args[0] == "--rollback"));
        }
        /// <summary>
        /// Shows a modal message box that points the user to the setup executable, whose path is
        /// resolved through OuterRoot.
        /// </summary>
        internal static void ShowSetupInstruction(string supportRoot) {
            MessageBox.Show("To install or upgrade AR-Cluster, run ARC6-Setup.exe.\r\n\r\n"
                + SetupPath(supportRoot)
                + "\r\n\r\nFor recovery or rollback, use Advanced Maintenance in Setup.",
                "AR-Cluster Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Holds state that builds up across calls to Read. Failed and Warning are only ever set to
    /// true here, so once raised they stay raised. Stage, Detail and the validation fields show the
    /// latest report.
    /// </summary>
    internal sealed class UpgradeProgress {
        internal string Stage = "Checking prerequisites";
        internal string Detail = "";
        internal bool Completed, Failed, Warning, AlreadyCommitted;
        internal bool OriginalRestartVerified;
        internal string RepairSummary = "", DataRecoverySummary = "", FeedSummary = "", Destination = "";
        internal string Validation = "";
        internal int ValidationElapsedSeconds;
        /// <summary>
        /// Zero means no limit is known, and LimitText then adds nothing.
        /// </summary>
        internal int ValidationLimitSeconds = 0;
        /// <summary>
        /// Each line is tested against every marker on its own, not in an else-if chain, so a
        /// single line can update several fields. The mode decides which completion marker counts
        /// as success.
        /// </summary>
        internal void Read(string text, string mode) {
            bool dataMode = mode == "MigrateData" || mode == "RecoverData" || mode == "RollbackData" || mode == "RebindData";
            // Any mode other than RemoveCheckpoint, Upgrade or Rollback expects "Recovered". For
            // data modes this value is computed but never used, because the data branch runs
            // instead.
            string inPlaceCompleted = mode == "RemoveCheckpoint" ? "CheckpointRemoved"
                : mode == "Upgrade" ? "Upgraded" : mode == "Rollback" ? "RolledBack" : "Recovered";
            foreach (string rawLine in text.Split('\n')) {
                string line = rawLine.TrimEnd('\r');
                // Within the text the last restart-safety line wins: a later RECOVERY_REQUIRED or
                // NOT_VERIFIED clears an earlier verified line.
                if (line == "RESTART_SAFETY|ORIGINAL_VERIFIED") OriginalRestartVerified = true;
                if (line == "RESTART_SAFETY|RECOVERY_REQUIRED" || line == "RESTART_SAFETY|NOT_VERIFIED")
                    OriginalRestartVerified = false;
                // Marks failure on a PowerShell error-record line, which may be indented or
                // prefixed with +, or on a failure result line of the kind TryAppend writes.
                if (line.TrimStart(' ', '\t', '+').StartsWith("FullyQualifiedErrorId", StringComparison.Ordinal)
                    || (line.StartsWith("AR-CLUSTER ", StringComparison.Ordinal) && line.IndexOf(" RESULT: FAILURE", StringComparison.Ordinal) >= 0)) Failed = true;
                // A new install stage clears the detail and any validation step in progress.
                // PROGRAMDATA_STAGE below clears only the detail and keeps the validation.
                if (line.StartsWith("INSTALL_STAGE|", StringComparison.Ordinal)) {
                    Stage = line.Substring(14); Detail = ""; Validation = "";
                    ValidationElapsedSeconds = 0; ValidationLimitSeconds = 0;
                }
                if (line.StartsWith("PROGRAMDATA_STAGE|", StringComparison.Ordinal)) { Stage = line.Substring(18); Detail = ""; }
                // Requires exactly five fields in this order. For example,
                // SQLITE_PROGRESS|table=spots|phase=copy|rows=100|x gives "SQLite copy: spots;
                // rows=100". The fifth field is ignored, and any other shape leaves Detail
                // unchanged.
                if (line.StartsWith("SQLITE_PROGRESS|", StringComparison.Ordinal)) {
                    string[] p = line.Split('|');
                    if (p.Length == 5 && p[1].StartsWith("table=", StringComparison.Ordinal) && p[2].StartsWith("phase=", StringComparison.Ordinal) && p[3].StartsWith("rows=", StringComparison.Ordinal))
                        Detail = "SQLite " + p[2].Substring(6) + ": " + p[1].Substring(6) + "; rows=" + p[3].Substring(5);
                }
                // Takes the text between "stage=" and the next pipe. A numeric suffix is carried
                // into the detail, so scan-history-rows-500 gives "Scanning history rows: 500".
                // Stage names it does not recognise leave Detail unchanged.
                if (line.StartsWith("DX_MIGRATION_PROGRESS|stage=", StringComparison.Ordinal)) {
                    string Value = line.Substring(28).Split('|')[0];
                    if (Value.StartsWith("hash-original-history-rows-", StringComparison.Ordinal)) Detail = "Checking original history rows: " + Value.Substring(27);
                    else if (Value.StartsWith("scan-history-rows-", StringComparison.Ordinal)) Detail = "Scanning history rows: " + Value.Substring(18);
                    else if (Value == "open-history") Detail = "Opening history database";
                    else if (Value == "read-original-history") Detail = "Reading original history";
                    else if (Value == "migrate-schema") Detail = "Updating history schema";
                    else if (Value == "verify-migrated-history") Detail = "Verifying preserved history";
                    else if (Value == "verify-repeat-migration") Detail = "Verifying repeat migration leaves history unchanged";
                }
                // START sets a readable step name and resets the timing; if several limitSeconds
                // fields are given, the last positive one wins. RUNNING updates the elapsed time
                // only while a step is active. PASS clears the step. Any other second field leaves
                // the step on screen.
                if (line.StartsWith("MIGRATION_STEP|", StringComparison.Ordinal)) {
                    string[] p = line.Split('|');
                    if (p.Length >= 3) {
                        if (p[1] == "START") {
                            Validation = ValidationName(p[2]);
                            ValidationElapsedSeconds = 0;
                            ValidationLimitSeconds = 0;
                            foreach (string part in p) {
                                int limit;
                                if (part.StartsWith("limitSeconds=", StringComparison.Ordinal)
                                    && int.TryParse(part.Substring(13), out limit) && limit > 0)
                                    ValidationLimitSeconds = limit;
                            }
                        } else if (p[1] == "RUNNING" && Validation.Length > 0) {
                            foreach (string part in p) {
                                int seconds;
                                if (part.StartsWith("elapsedSeconds=", StringComparison.Ordinal)
                                    && int.TryParse(part.Substring(15), out seconds) && seconds >= 0)
                                    ValidationElapsedSeconds = seconds;
                            }
                        } else if (p[1] == "PASS") {
                            Validation = "";
                            ValidationElapsedSeconds = 0;
                            ValidationLimitSeconds = 0;
                        }
                    }
                }
                // Only a positive count raises the warning and sets the feed summary. Zero or an
                // unparsable count is ignored.
                if (line.StartsWith("LEGACY_TELNET_DISABLED|count=", StringComparison.Ordinal)) {
                    int count;
                    if (int.TryParse(line.Substring("LEGACY_TELNET_DISABLED|count=".Length), out count) && count > 0) {
                        Warning = true;
                        FeedSummary = "Disabled legacy user-format Telnet feeds: " + count +
                            ". Settings retained. Coordinate PCxx/PC9x or Ar6Node links with peer sysops. RBN feeds remain available. See LegacyTelnetConnections.txt beside the active ArcServerCfg.xml and the upgrade log.";
                    }
                }
                // Counters that are absent or invalid read as 0. For example, repairs=2 with the
                // others missing gives a sum of 2, which raises the warning and adds the evidence
                // sentence.
                if (line.StartsWith("SAVED_FILTER_REPAIR|PASS|", StringComparison.Ordinal)) {
                    int repairs = Count(line, "repairs="), profiles = Count(line, "resetProfiles=");
                    int removed = Count(line, "removedProfiles="), defaults = Count(line, "resetDefaults=");
                    RepairSummary = "Saved-filter repairs: " + repairs + "; reset user profiles: " + profiles +
                        "; removed user records: " + removed + "; reset listener defaults: " + defaults + ".";
                    if (repairs + profiles + removed + defaults > 0) {
                        Warning = true;
                        RepairSummary += " Original data and recovery details are retained in the maintenance evidence directory listed in the log.";
                    }
                }
                if (line.StartsWith("UPGRADE_DATA_RECOVERY|PASS|", StringComparison.Ordinal)) {
                    int resets = Count(line, "resetTables=");
                    if (resets > 0) {
                        Warning = true;
                        DataRecoverySummary = "Reset transient history tables: " + resets +
                            ". Original database and recovery details are retained in the maintenance evidence directory listed in the log.";
                    }
                }
                // Each data mode has its own success word, and RecoverData also accepts
                // AlreadyCommitted. The search for the second pipe starts at index 12, just past
                // "PROGRAMDATA|", so PROGRAMDATA|Committed|D:\x yields D:\x. The most recent
                // matching line sets AlreadyCommitted.
                if (dataMode) {
                    string success = mode == "MigrateData" ? "Committed" : mode == "RecoverData" ? "Recovered"
                        : mode == "RebindData" ? "Rebound" : "RolledBack";
                    bool alreadyCommitted = mode == "RecoverData" && line.StartsWith("PROGRAMDATA|AlreadyCommitted|", StringComparison.Ordinal);
                    if (line.StartsWith("PROGRAMDATA|" + success + "|", StringComparison.Ordinal) || alreadyCommitted) {
                        Completed = true; Destination = line.Substring(line.IndexOf('|', 12) + 1);
                        AlreadyCommitted = alreadyCommitted;
                    }
                } else if (line.StartsWith("INPLACE|" + inPlaceCompleted + "|", StringComparison.Ordinal)) {
                    Completed = true; Destination = line.Substring(("INPLACE|" + inPlaceCompleted + "|").Length);
                }
                // Lines written by PowerShell's warning stream start with this prefix; the match
                // ignores case.
                if (line.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase)) Warning = true;
            }
        }
        /// <summary>
        /// Returns the first field that has the prefix and parses as a non-negative integer.
        /// Negative or malformed values are skipped and the search continues, and 0 is returned
        /// when nothing matches.
        /// </summary>
        private static int Count(string line, string prefix) {
            foreach (string part in line.Split('|')) {
                int value;
                if (part.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(part.Substring(prefix.Length), out value) && value >= 0) return value;
            }
            return 0;
        }
        private static string ValidationName(string name) {
            switch (name) {
                case "UpgradeLicenseProbe": return "License validation";
                case "DatabaseOpenProbeRunner": return "User database check";
                case "RecoverUpgradeDataRunner": return "Transient history recovery";
                case "RepresentativeMigrationRunner": return "DX history validation";
                case "RepairSavedFiltersRunner": return "Saved-filter validation";
                default: return "Validation";
            }
        }
        /// <summary>
        /// The trailing pipe is always written, so the third field exists even when no validation
        /// step is active.
        /// </summary>
        internal string Heartbeat(TimeSpan elapsed) {
            string validation = Validation.Length == 0 ? ""
                : Validation + ": last worker report at " + Clock(TimeSpan.FromSeconds(ValidationElapsedSeconds)) + LimitText();
            return "HEARTBEAT|" + Clock(elapsed) + "|" + validation;
        }
        /// <summary>
        /// Hours are not wrapped at 24, so 26 hours, 5 minutes and 3 seconds is shown as 26:05:03.
        /// </summary>
        private static string Clock(TimeSpan elapsed) {
            return ((long)elapsed.TotalHours).ToString("D2") + ":"
                + elapsed.Minutes.ToString("D2") + ":" + elapsed.Seconds.ToString("D2");
        }
        /// <summary>
        /// The file is opened with ReadWrite and Delete sharing so the worker can keep writing to
        /// it while it is read. The first two bytes select UTF-16LE (FF FE) or UTF-16BE (FE FF);
        /// anything else is read as UTF-8. Only the last 65536 bytes are read, so a 100000-byte
        /// file starts at byte 34464.
        /// </summary>
        internal static string ReadTail(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete)) {
                int b0 = stream.ReadByte(), b1 = stream.ReadByte();
                Encoding encoding = b0 == 0xff && b1 == 0xfe ? Encoding.Unicode
                    : b0 == 0xfe && b1 == 0xff ? Encoding.BigEndianUnicode : Encoding.UTF8;
                long start = Math.Max(0, stream.Length - 65536);
                // Align the remaining suffix to a code-unit boundary before display.
                if (!ReferenceEquals(encoding, Encoding.UTF8) && (start % 2) != 0) start++;
                stream.Position = start;
                // Byte-order-mark detection is enabled only when reading from the start of the
                // file, because bytes in the middle of the file are not a mark.
                using (StreamReader reader = new StreamReader(stream, encoding, start == 0)) {
                    string text = reader.ReadToEnd();
                    // When the tail is cut mid-file, everything up to the first newline is dropped
                    // because that first line is probably partial. If the tail has no newline at
                    // all, the result is empty.
                    if (start > 0) { int cut = text.IndexOf('\n'); return cut < 0 ? "" : text.Substring(cut + 1); }
                    return text;
                }
            }
        }
        internal string Running(TimeSpan elapsed) {
            return Stage + ".\r\nElapsed: " + elapsed.ToString(@"hh\:mm\:ss")
                + (Detail.Length == 0 ? "" : "\r\n" + Detail)
                + (Validation.Length == 0 ? "" : "\r\n" + Validation + ": last worker report at "
                    + Clock(TimeSpan.FromSeconds(ValidationElapsedSeconds)) + LimitText())
                + "\r\nPlease wait for the final result; Open log is available.";
        }
        /// <summary>
        /// Converts the limit to minutes with at most one decimal place, using the invariant
        /// culture: 90 gives 1.5, 120 gives 2 and 100 gives 1.7.
        /// </summary>
        private string LimitText() {
            return ValidationLimitSeconds <= 0 ? "" : "; maximum time for this step: "
                + (ValidationLimitSeconds / 60.0).ToString("0.#", CultureInfo.InvariantCulture)
                + " minutes (not an estimated completion time).";
        }
        /// <summary>
        /// Checks run in a fixed order. RemoveCheckpoint is handled first and ignores Failed; after
        /// that, Failed forces a non-zero exit code. Data modes come next, then a pending recovery
        /// record, then success. Because pending is checked before success, it reports recovery as
        /// required even when the exit code is 0.
        /// </summary>
        internal string Result(int exitCode, bool pending, string mode = "Upgrade") {
            if (mode == "RemoveCheckpoint") return exitCode == 0 && Completed
                ? "Older checkpoint removed.\r\n" + Destination
                : "Backup removal did not complete. Review the log and use Delete Selected Checkpoint to resume if offered.";
            if (Failed) exitCode = 1;
            if (mode == "MigrateData" || mode == "RecoverData" || mode == "RollbackData" || mode == "RebindData") {
                if (exitCode == 0 && Completed && AlreadyCommitted) return "The data move was already committed. No binding or files were changed. ARC6 remains stopped; start it manually.\r\n" + Destination;
                else if (exitCode == 0 && Completed && mode == "RollbackData") return "Returned to legacy data. The ProgramData copy is retained. ARC6 remains stopped; choose Restore ProgramData copy before starting if this was only a test.\r\n" + Destination;
                else if (exitCode == 0 && Completed && mode == "RebindData") return "Restored the ProgramData binding. The legacy copy remains retained. ARC6 remains stopped; start it manually.\r\n" + Destination;
                else if (exitCode == 0 && Completed) return "Completed. ARC6 remains stopped; review the log, then start it manually.\r\n" + Destination;
                else return "ProgramData action did not complete. Keep ARC6 stopped and review the log. If data was published but the binding was not, choose Recover data move.\r\nLast stage: " + Stage;
            }
            if (pending) return "Recovery is required. Keep ARC6 stopped and choose Recover interruption for this installation.\r\nLast stage: " + Stage;
            // The summaries are listed in this order: data recovery, filter repairs, then disabled
            // feeds. Empty summaries are left out.
            if (exitCode == 0 && Completed) return "Completed" + (Warning ? " with warnings. Review the log before startup." : ".") + " ARC6 remains stopped; start it manually from its installation path.\r\n" + Destination + (DataRecoverySummary.Length == 0 ? "" : "\r\n" + DataRecoverySummary) + (RepairSummary.Length == 0 ? "" : "\r\n" + RepairSummary) + (FeedSummary.Length == 0 ? "" : "\r\n" + FeedSummary);
            if (mode == "Upgrade" && OriginalRestartVerified) return "Upgrade did not complete. The original program and data were verified unchanged. Close Setup, then start the original node normally. Retain the log before retrying a corrected installer.\r\nLast stage: " + Stage;
            return "Maintenance did not complete.\r\nLast stage: " + Stage + ".\r\nOpen the log for the specific error. No pending recovery record was found; verify the installation before restarting or retrying.";
        }
    }

    internal static class UpgradeLogOutcome {
        /// <summary>
        /// Rounds to whole seconds with halves going away from zero, clamps negative values to 0
        /// and does not roll minutes into hours. For example, 3725.5 seconds becomes 3726 and is
        /// shown as 62:06.
        /// </summary>
        internal static string Duration(TimeSpan elapsed) {
            long seconds = Math.Max(0, (long)Math.Round(elapsed.TotalSeconds, MidpointRounding.AwayFromZero));
            return (seconds / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }
        private static string Stamp(DateTimeOffset value) { return value.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Makes one pass over the lines. A line that contains a timing marker is split into
        /// key=value fields from that marker onward and is then skipped for the other checks. The
        /// first parsable started value is used only when the caller passed none. The last
        /// completed, outcome and totalMs values win. INPLACE lines give the installation, and only
        /// the first UPGRADE_HOST line is kept.
        /// </summary>
        internal static string Readable(string original, string operation, DateTimeOffset? started = null) {
            StringBuilder readable = new StringBuilder(), timings = new StringBuilder(), extras = new StringBuilder();
            HashSet<string> hosts = new HashSet<string>(StringComparer.Ordinal);
            string completed = null, outcome = null, total = null, installation = null;
            // Decided once for the whole transcript. In setup transcripts, lines without a pipe
            // are no longer copied into the extras.
            bool setupTranscript = original.Contains("SETUP_TIMING|");
            foreach (string raw in original.Split('\n')) {
                string line = raw.TrimEnd('\r');
                int index = line.IndexOf("INSTALL_TIMING|", StringComparison.Ordinal);
                if (index < 0) index = line.IndexOf("SETUP_TIMING|", StringComparison.Ordinal);
                if (index >= 0) {
                    var values = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Each part is split at its first equals sign, so values may contain further
                    // equals signs. Parts with no key are skipped, and a repeated key keeps its
                    // last value.
                    foreach (string part in line.Substring(index).Split('|')) { int split = part.IndexOf('='); if (split > 0) values[part.Substring(0, split)] = part.Substring(split + 1); }
                    string text, step; long value; DateTimeOffset when;
                    // The operation name is replaced only while it is still SETUP, so the first
                    // operation field found wins.
                    if (operation == "SETUP" && values.TryGetValue("operation", out text)) operation = text.ToUpperInvariant();
                    if (values.TryGetValue("started", out text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when) && started == null) started = when;
                    // Steps named Prerequisites are never listed. A row shows the local time, the
                    // duration padded to eight characters and the step name; for example,
                    // previousStepMs=61000 shows as 01:01.
                    if (values.TryGetValue("previousStep", out step) && step != "Prerequisites" && values.TryGetValue("previousStepMs", out text) && long.TryParse(text, out value) && value >= 0 && values.TryGetValue("at", out text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when)) timings.AppendLine(when.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + Duration(TimeSpan.FromMilliseconds(value)).PadLeft(8) + "  " + step);
                    if (values.TryGetValue("completed", out text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when)) completed = Stamp(when.ToLocalTime());
                    if (values.TryGetValue("outcome", out text)) outcome = text;
                    if (values.TryGetValue("totalMs", out text) && long.TryParse(text, out value) && value >= 0) total = Duration(TimeSpan.FromMilliseconds(value));
                    continue;
                }
                if (line.StartsWith("INPLACE|", StringComparison.Ordinal)) { string[] inPlaceParts = line.Split('|'); if (inPlaceParts.Length >= 3) installation = inPlaceParts[2]; }
                if (line.StartsWith("UPGRADE_HOST|", StringComparison.Ordinal) && hosts.Count == 0) hosts.Add(line);
                if (line.StartsWith("ROLLBACK_BASELINE|", StringComparison.Ordinal) || line.StartsWith("EVIDENCE|", StringComparison.Ordinal))
                    extras.AppendLine(line.Replace("ROLLBACK_BASELINE|", "Restore point: ").Replace("EVIDENCE|", "Evidence: "));
                // Besides the restore-point and evidence lines, lines that mention warnings,
                // exceptions or PowerShell error ids are copied unchanged into the extras.
                if (line.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0
                         || line.IndexOf("FullyQualifiedErrorId", StringComparison.Ordinal) >= 0 || (!setupTranscript && line.Length > 0 && line.IndexOf('|') < 0))
                    extras.AppendLine(line);
            }
            readable.AppendLine("AR-Cluster " + operation);
            readable.AppendLine("Package:      " + typeof(UpgradeLogOutcome).Assembly.GetName().Version);
            if (installation != null) readable.AppendLine("Installation: " + installation);
            if (started.HasValue) readable.AppendLine("Started:      " + Stamp(started.Value.ToLocalTime()));
            // The version, bits and culture fields are read from the kept host line. A missing
            // field prints as empty.
            foreach (string hostLine in hosts) { string version = "", bits = "", culture = ""; foreach (string part in hostLine.Split('|')) { if (part.StartsWith("version=", StringComparison.Ordinal)) version = part.Substring(8); if (part.StartsWith("bits=", StringComparison.Ordinal)) bits = part.Substring(5); if (part.StartsWith("culture=", StringComparison.Ordinal)) culture = part.Substring(8); } readable.AppendLine("Host:         PowerShell " + version + "; " + bits + "-bit; " + culture); }
            readable.AppendLine(); readable.AppendLine("Time      Duration  Step"); readable.AppendLine("--------  --------  ----------------------------------------------------"); readable.Append(timings);
            if (extras.Length > 0) { readable.AppendLine(); readable.Append(extras); }
            // The result block is written only when an outcome field was seen. A completed or
            // total value that was never parsed prints as empty after its label.
            if (outcome != null) { readable.AppendLine(); readable.AppendLine("Result:       " + outcome); readable.AppendLine("Completed:    " + completed); readable.AppendLine("Total time:   " + total); }
            return readable.ToString();
        }
        /// <summary>
        /// The transcript is read as UTF-8 unless a byte-order mark says otherwise. CreateNew
        /// throws if the summary file already exists, so each transcript gets one summary, and any
        /// error goes to the caller.
        /// </summary>
        internal static void WriteSetupSummary(string path) {
            string transcript;
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(input, Encoding.UTF8, true)) transcript = reader.ReadToEnd();
            using (FileStream output = new FileStream(path + ".summary.log", FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            using (StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false))) writer.Write(Readable(transcript, "SETUP") + Environment.NewLine + "Technical details: " + path + Environment.NewLine);
        }
        /// <summary>
        /// Returns false with a message when the path is empty or the file cannot be read or
        /// written; other exceptions go to the caller. Without elapsed, the result line is appended
        /// in the log's own encoding. With elapsed, the log is rewritten as a readable summary,
        /// followed by the technical-log path, the result, and the completion time and duration.
        /// </summary>
        internal static bool TryAppend(string path, string mode, bool completed, bool recoveryRequired, out string error, bool originalVerified = false, TimeSpan? elapsed = null, DateTimeOffset? started = null) {
            error = null;
            if (string.IsNullOrEmpty(path)) { error = "No upgrade log path was available."; return false; }
            string operation = mode == "Upgrade" ? "UPGRADE" : (mode == "MigrateData" || mode == "RecoverData" || mode == "RollbackData" || mode == "RebindData") ? "DATA MAINTENANCE" : mode.ToUpperInvariant();
            string result = completed
                ? "AR-CLUSTER " + operation + " RESULT: SUCCESS - The operation completed. The instance remains stopped."
                : "AR-CLUSTER " + operation + " RESULT: FAILURE - The operation did not complete. "
                  + (recoveryRequired ? "Recovery is required before restarting the instance."
                     : originalVerified ? "The original program and data were verified unchanged. You may restart the original node normally after closing Setup. Retain this log for diagnosis and retry with the corrected installer."
                     : "Review the errors above before retrying or restarting the instance.");
            try {
                // OpenOrCreate creates a missing log. An empty file returns -1 from ReadByte and
                // is treated as UTF-8 without a mark.
                using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)) {
                    int b0 = stream.ReadByte(), b1 = stream.ReadByte();
                    Encoding encoding = b0 == 0xff && b1 == 0xfe ? Encoding.Unicode
                        : b0 == 0xfe && b1 == 0xff ? Encoding.BigEndianUnicode : new UTF8Encoding(false);
                    // Moving to the end first means that, when elapsed is absent, the write below
                    // appends.
                    stream.Seek(0, SeekOrigin.End);
                    string prefix = "";
                    if (elapsed.HasValue) {
                        stream.Seek(0, SeekOrigin.Begin); string transcript;
                        // The reader is told to leave the stream open, because the same stream is
                        // then truncated and written.
                        using (StreamReader reader = new StreamReader(stream, encoding, true, 1024, true)) transcript = reader.ReadToEnd();
                        // The full transcript is copied only when the technical file does not
                        // exist yet. A later rewrite therefore keeps the first copy and does not
                        // overwrite it with a summary.
                        string technicalPath = path + ".technical.log"; if (!File.Exists(technicalPath)) File.WriteAllText(technicalPath, transcript, encoding);
                        prefix = Readable(transcript, operation, started) + Environment.NewLine;
                        prefix += "Technical details: " + technicalPath + Environment.NewLine + Environment.NewLine;
                        // Truncates the log before writing the preamble. UTF-16 logs get their
                        // byte-order mark back, while a UTF-8 log is rewritten without one because
                        // UTF8Encoding(false) has an empty preamble.
                        stream.SetLength(0); stream.Seek(0, SeekOrigin.Begin); byte[] preamble = encoding.GetPreamble(); stream.Write(preamble, 0, preamble.Length);
                    }
                    string summary = elapsed.HasValue ? "Completed:    " + Stamp(DateTimeOffset.Now) + Environment.NewLine
                        + "Total time:   " + Duration(elapsed.Value) + Environment.NewLine : "";
                    byte[] data = encoding.GetBytes(prefix + Environment.NewLine + result + Environment.NewLine + summary);
                    // Flush(true) also flushes the operating system's buffers to disk before the
                    // stream closes.
                    stream.Write(data, 0, data.Length); stream.Flush(true);
                }
                return true;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { error = ex.Message; return false; }
        }
    }
}

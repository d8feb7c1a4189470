/*
 * Acts as a console entry point that picks one maintenance mode from its arguments, writes
 * pipe-prefixed result lines to standard output, and returns 0 on success, 2 on failure and 3 for
 * missing or malformed upgrade arguments. Modes after the update-origin read refuse, when the kit
 * is bound to one installation, any installation path that differs from it. The "--upgrade" mode
 * creates a log under the instance's control directory and runs a PowerShell worker that appends
 * to that log. While the worker runs, the log is polled with ReadProgress to print stage and
 * heartbeat lines, and after it exits a single RESULT line is written.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Arc6Upgrade;

static class UpgradeHeadless
{
    /// <summary>
    /// Wraps a value in PowerShell single quotes and doubles every embedded single-quote character,
    /// including the curly variants that PowerShell also treats as quote delimiters; for example,
    /// O'Neil becomes 'O''Neil'.
    /// </summary>
    static string Quote(string value) => "'" + value.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";

    static int Main(string[] args)
    {
        var elapsed = Stopwatch.StartNew();
        var started = DateTimeOffset.Now;
        InstallerText.InitializeOutput();
        // Stays null until the upgrade path creates its log, so the catch block appends a failure
        // outcome only when a log file exists.
        string? log = null;
        // Computed outside the try so the catch block can still offer manual restart instructions
        // for args[1] when restart mode fails.
        bool restart = args.Length == 3 && args[0] == "--restart";
        try
        {
            // Both worker scripts and the setup instructions are resolved against this executable
            // directory, with any trailing backslash trimmed.
            string payload = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if (args.Length == 0)
            {
                UpgradeKitPaths.ShowSetupInstruction(payload);
                return 3;
            }
            if (args.Length == 2 && args[0] == "--render-setup-log")
            {
                UpgradeLogOutcome.WriteSetupSummary(args[1]);
                return 0;
            }
            if (restart)
            {
                InstanceRestartContext.Start(args[1], InstanceRestartContext.Parse(args[2]));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--shortcut-defaults")
            {
                // A pending registration takes precedence over the stored record, and a missing
                // instance.json yields a fixed default line instead of an exception.
                string recordFile = Path.Combine(InstanceCatalog.Control(args[1]), "instance.json");
                var pendingRecord = InstanceCatalog.PendingRegistration(args[1]);
                if (pendingRecord != null) Console.WriteLine(InstanceCatalog.ShortcutDefaults(pendingRecord, false));
                else if (!File.Exists(recordFile)) Console.WriteLine("1,0,O,O");
                else { var record = InstanceCatalog.Read(args[1]); Console.WriteLine(InstanceCatalog.ShortcutDefaults(record, record.Removed && RetainedInstance.CanStartFresh(args[1], Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)))); }
                return 0;
            }
            if (args.Length == 2 && (args[0] == "--can-start-new" || args[0] == "--start-new"))
            {
                var record = InstanceCatalog.Read(args[1]);
                // --can-start-new and --start-new share every check; --can-start-new only
                // validates, so it returns 0 when all checks pass and 2 through the catch block
                // when any check throws.
                if (InstanceCatalog.PendingRegistration(args[1]) != null || InstanceCatalog.PendingRemoval(record) != null) throw new InvalidOperationException("Complete this instance's pending maintenance before automatic startup.");
                if (SetupInstanceState.Inspect(record.Installation, typeof(UpgradeHeadless).Assembly.GetName().Version!).Kind != "CURRENT") throw new InvalidOperationException("Resolve pending recovery and verify the installed version before automatic startup.");
                var current = System.Security.Principal.WindowsIdentity.GetCurrent();
                // The caller must be the recorded operator SID, the record must not be marked
                // removed, and the token must not be in the Administrator role; failing any one
                // condition refuses startup.
                if (record.Removed || string.IsNullOrEmpty(record.OperatorSid) || current.User!.Value != record.OperatorSid || new System.Security.Principal.WindowsPrincipal(current).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("Automatic start requires the selected operator's normal, unelevated Windows account.");
                if (!File.Exists(Path.Combine(record.Installation, "ArcServer.exe"))) throw new FileNotFoundException("The installed program is missing.");
                if (args[0] == "--start-new")
                {
                    // Find's result is disposed straight away; the using block only tests whether
                    // a process already runs from this installation.
                    using (var active = InstanceProcessControl.Find(record.Installation, null)) if (active != null) throw new InvalidOperationException("This instance is already running.");
                    // The server is started without waiting, and the mode returns 0 right after
                    // the launch.
                    Process.Start(new ProcessStartInfo(Path.Combine(record.Installation, "ArcServer.exe")) { UseShellExecute = false, WorkingDirectory = record.Installation });
                }
                return 0;
            }
            // A non-null origin binds the kit to one installation path; later modes compare it,
            // ignoring case, with the normalized path they receive.
            string? updateOrigin = Arc6Update.UpdateOrigin.Read(UpgradeKitPaths.OuterRoot(payload));
            if (args.Length == 2 && args[0] == "--conversion-license")
            {
                // GetFullPath plus TrimEnd gives the same form as the stored origin, so "C:\Arc\"
                // and "c:\arc" both match an origin of "C:\Arc".
                string conversionInstallation = Path.GetFullPath(args[1]).TrimEnd('\\');
                if (updateOrigin != null && !string.Equals(updateOrigin, conversionInstallation, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This kit is bound to a different installation.");
                Console.WriteLine(SetupInstanceState.ConversionLicense(conversionInstallation, typeof(UpgradeHeadless).Assembly.GetName().Version!));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--classify")
            {
                string classifyInstallation = Path.GetFullPath(args[1]).TrimEnd('\\');
                if (updateOrigin != null && !string.Equals(updateOrigin, classifyInstallation, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This kit is bound to a different installation.");
                var probed = SetupInstanceState.Inspect(classifyInstallation, typeof(UpgradeHeadless).Assembly.GetName().Version!);
                Console.WriteLine(probed.Kind + "|" + probed.Description);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--registered-installations")
            {
                if (updateOrigin != null) throw new InvalidOperationException("Bound updater kits cannot select another instance.");
                // Only records accepted by RegisteredDiscoveryEligible are listed, one per line in
                // the form Label|Installation|Description.
                foreach (var record in InstanceCatalog.RegisteredInstallations(record => SetupInstanceState.RegisteredDiscoveryEligible(record)))
                {
                    var choice = SetupInstanceState.RegisteredChoice(record, typeof(UpgradeHeadless).Assembly.GetName().Version!);
                    Console.WriteLine(choice.Label + "|" + record.Installation + "|" + choice.Description);
                }
                return 0;
            }
            if (args.Length == 1 && args[0] == "--inspect")
            {
                Console.WriteLine(updateOrigin == null ? "UNBOUND" : "BOUND|" + updateOrigin);
                return 0;
            }
            // Because && binds tighter than ||, this accepts either two arguments with --probe or
            // four arguments with --stop or --capture-restart.
            if (args.Length == 2 && args[0] == "--probe" || args.Length == 4 && (args[0] == "--stop" || args[0] == "--capture-restart"))
            {
                string inspectedInstallation = Path.GetFullPath(args[1]).TrimEnd('\\');
                if (updateOrigin != null && !string.Equals(updateOrigin, inspectedInstallation, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This kit is bound to a different installation.");
                if (!File.Exists(Path.Combine(inspectedInstallation, "ArcServer.exe"))) throw new InvalidDataException("The selected installation has no ArcServer.exe.");
                var originInstance = Arc6Update.UpdateOrigin.ReadInstance(UpgradeKitPaths.OuterRoot(payload));
                if (args[0] == "--probe") Console.WriteLine(InstanceProcessControl.Probe(inspectedInstallation, originInstance));
                else
                {
                    int processId;
                    long startTicks;
                    // The process ID and start ticks must both parse and be positive; they are
                    // passed on together to Stop or CaptureRestartContext.
                    if (!int.TryParse(args[2], out processId) || !long.TryParse(args[3], out startTicks) || processId <= 0 || startTicks <= 0) throw new InvalidDataException("The inspected process identity is invalid.");
                    Console.WriteLine(args[0] == "--capture-restart" ? InstanceProcessControl.CaptureRestartContext(inspectedInstallation, originInstance, processId, startTicks) : InstanceProcessControl.Stop(inspectedInstallation, originInstance, processId, startTicks));
                }
                return 0;
            }
            // The accepted form is --upgrade <installation> <0|1> --confirm-stopped, optionally
            // followed by --delivery standalone|kit; anything else returns 3 before any log is
            // written.
            if ((args.Length != 4 && args.Length != 6) || args[0] != "--upgrade" || (args[2] != "0" && args[2] != "1") ||
                args[3] != "--confirm-stopped") return 3;
            // && binds tighter than ||, so six arguments are rejected when the flag is wrong or
            // when the value is neither "standalone" nor "kit".
            if (args.Length == 6 && (args[4] != "--delivery" || args[5] != "standalone" && args[5] != "kit")) return 3;
            // Four arguments give "direct-worker", while "kit" splits into "check-for-updates" or
            // "extracted-kit" depending on whether the kit is bound; the label is only recorded in
            // the log header.
            string delivery = args.Length == 4 ? "direct-worker" : args[5] == "standalone" ? "standalone" : updateOrigin != null ? "check-for-updates" : "extracted-kit";
            string installation = Path.GetFullPath(args[1]).TrimEnd('\\');
            if (updateOrigin != null && !string.Equals(updateOrigin, installation, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This downloaded kit is bound to a different installation.");
            if (!File.Exists(Path.Combine(installation, "ArcServer.exe"))) throw new InvalidDataException("The selected installation has no ArcServer.exe.");
            string directory = Path.Combine(InstanceCatalog.Control(installation), "SetupLogs");
            // Links in the log directory path are rejected before the directory is created, so the
            // log is never written through a link.
            InstanceCatalog.RejectLinks(directory); Directory.CreateDirectory(directory);
            // The file name is "upgrade-", a UTC stamp, and the first six hex digits of a fresh
            // GUID, so runs that share a stamp still get separate logs.
            log = Path.Combine(directory, "upgrade-" + InstallerText.UtcStamp(DateTime.UtcNow) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".log");
            Console.WriteLine("LOG|" + log);
            Console.WriteLine("HOST|" + InstallerText.Diagnostic());
            // Creates the log with a BOM-less UTF-8 header line; the worker and the support script
            // only append after it.
            File.WriteAllText(log, "UPGRADE_PACKAGE|build=" + typeof(UpgradeHeadless).Assembly.GetName().Version + "|delivery=" + delivery + "|support=" + payload + Environment.NewLine, new System.Text.UTF8Encoding(false));
            string worker = Path.Combine(payload, "upgrade-installation.ps1");
            string support = Path.Combine(payload, "collect-upgrade-support.ps1");
            // All worker streams are redirected (*>&1) and appended to the log, with a width of
            // 32767 so lines are not wrapped; a worker exception is added to the log and turns the
            // exit code into 1.
            string script = "$ErrorActionPreference='Stop';$result=0;try { & " + Quote(worker) +
                " -Mode Upgrade -InstallationDirectory " + Quote(installation) + " -ConfirmStopped -AcknowledgeRollback" + (args[2] == "1" ? " -UpdateShortcut" : "") + " *>&1 | Out-File -LiteralPath " + Quote(log) + " -Append -Encoding UTF8 -Width 32767 } " +
                "catch { $_ | Out-String | Add-Content -LiteralPath " + Quote(log) + " -Encoding UTF8;$result=1 };" +
                // Support capture never obscures the operator's real result; it explains if evidence could not be collected.
                "try { & " + Quote(support) + " -LogPath " + Quote(log) + " -InstallationDirectory " + Quote(installation) +
                " } catch { 'Support ZIP could not be created: '+$_.Exception.Message | Add-Content -LiteralPath " + Quote(log) + " };exit $result";
            using (Process? process = Process.Start(UpgradeWorker.Create(payload, script)))
            {
                if (process == null) throw new InvalidOperationException("The upgrade worker did not start.");
                var progress = new UpgradeProgress(); Stopwatch heartbeat = Stopwatch.StartNew();
                // Starting lastHeartbeat at -5 makes the first check, at second 0, satisfy 0 -
                // (-5) >= 5, so a heartbeat prints immediately.
                string previousStage = ""; long lastHeartbeat = -5;
                // Polls every 500 ms. A STAGE line is printed only when the stage text changes,
                // and a heartbeat at most once every 5 seconds.
                while (!process.WaitForExit(500))
                {
                    ReadProgress(log, progress);
                    string stage = progress.Stage + (progress.Detail.Length == 0 ? "" : " — " + progress.Detail);
                    if (stage != previousStage) { Console.WriteLine("STAGE|" + stage); previousStage = stage; }
                    long seconds = (long)heartbeat.Elapsed.TotalSeconds; if (seconds - lastHeartbeat >= 5) { Console.WriteLine(progress.Heartbeat(heartbeat.Elapsed)); lastHeartbeat = seconds; }
                }
                // One final read after exit picks up lines the worker wrote after the last poll.
                ReadProgress(log, progress);
                // A pending.json in the sibling "<installation>.ARC6-maintenance" directory marks
                // unfinished maintenance and forces a failed result.
                bool pending = File.Exists(Path.Combine(installation + ".ARC6-maintenance", "pending.json"));
                // Line breaks are flattened so the reason stays on the single RESULT line that
                // callers read.
                string reason = progress.Result(process.ExitCode, pending, "Upgrade").Replace("\r", " ").Replace("\n", " ");
                bool passed = process.ExitCode == 0 && progress.Completed && !progress.Failed && !pending;
                // RESTART_SAFE is reported only for a failure with no pending maintenance, and
                // only when the progress shows the original instance's restart was verified.
                bool originalSafe = !passed && !pending && progress.OriginalRestartVerified;
                if (originalSafe) Console.WriteLine("RESTART_SAFE|ORIGINAL_VERIFIED");
                if (!UpgradeLogOutcome.TryAppend(log, "Upgrade", passed, pending, out string logWarning, originalSafe,
                    elapsed.Elapsed, started)) Console.Error.WriteLine("LOG_WARNING|Could not write the final result to the upgrade log: " + logWarning);
                Console.WriteLine("RESULT|" + (passed ? "PASS|" : "FAIL|") + reason);
                if (passed) Console.WriteLine("INSTALLED|" + progress.Destination);
                return passed ? 0 : 2;
            }
        }
        catch (Exception error)
        {
            // Exceptions report RESULT|FAIL on standard error rather than standard output, and
            // they always return 2.
            if (log != null && !UpgradeLogOutcome.TryAppend(log, "Upgrade", false, false, out string logWarning, false,
                elapsed.Elapsed, started)) Console.Error.WriteLine("LOG_WARNING|Could not write the final result to the upgrade log: " + logWarning);
            if (restart) InstanceRestartContext.ShowManualRestart(args[1], error.Message);
            Console.Error.WriteLine("RESULT|FAIL|" + error.Message.Replace("\r", " ").Replace("\n", " "));
            return 2;
        }
    }

    /// <summary>
    /// Read failures during polling are ignored; the next poll or the final read after exit tries
    /// again.
    /// </summary>
    static void ReadProgress(string log, UpgradeProgress progress)
    {
        try { if (File.Exists(log)) progress.Read(UpgradeProgress.ReadTail(log), "Upgrade"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Holds an optional label and description as two nullable fields.
/// </summary>
sealed class RegisteredInstallChoice
{
    internal string? Label;
    internal string? Description;
}

/*
 * Starts the ARC6 server process. It reads an optional elevated-migration command line, holds an
 * installation lease, resolves data paths and server identity, configures logging and runs the
 * main window. Requests set through the internal static methods while the window is open are acted
 * on after it closes and while the lease is still held; only one of them is acted on, with
 * migration first, then restore, then identity restart. Elevated relaunch, post-import maintenance
 * registration and identity relaunch run only after the lease has been disposed. Startup failures
 * caught in Main show or trace a message and set exit code 2.
 */
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;

namespace ArcServer
{
    static class Program
    {
        /// <summary>
        /// Each archive path is paired with the hash reviewed when it was requested; only the path
        /// field decides whether a request is pending.
        /// </summary>
        static string restoreArchive;
        static string restoreHash;
        static string migrationArchive;
        static string migrationHash;
        static string migrationElevationArchive;
        static string migrationElevationHash;
        static string restartCall;
        static bool restartShutdownComplete;
        internal static bool BackupRestorePending { get { return restoreArchive != null || migrationArchive != null || migrationElevationArchive != null; } }
        /// <summary>
        /// The hash is stored before the path, and only the path is tested by BackupRestorePending.
        /// </summary>
        internal static void RequestBackupRestore(string path, string reviewedHash) { restoreHash = reviewedHash; restoreArchive = path; }
        internal static bool BackupMigrationRequiresElevation { get { return !BackupMigrationElevation.IsAdministrator; } }
        /// <summary>
        /// An administrator process imports in-process after the window closes; otherwise the
        /// request is kept for an elevated relaunch that Main starts once the lease is released.
        /// </summary>
        internal static void RequestBackupMigration(string path, string reviewedHash)
        {
            if (BackupMigrationElevation.IsAdministrator)
            {
                migrationHash = reviewedHash;
                migrationArchive = path;
            }
            else
            {
                migrationElevationHash = reviewedHash;
                migrationElevationArchive = path;
            }
        }
        /// <summary>
        /// Clears the restore request and both migration requests but leaves any identity restart
        /// in place.
        /// </summary>
        internal static void CancelBackupRestore() { restoreArchive = null; restoreHash = null; migrationArchive = null; migrationHash = null; migrationElevationArchive = null; migrationElevationHash = null; }
        /// <summary>
        /// Stores the call as returned by ServerIdentity.ValidateCall; if that throws, the
        /// exception reaches the caller and the previous request stays.
        /// </summary>
        internal static void RequestIdentityRestart(string call) { restartCall = ServerIdentity.ValidateCall(call); }
        internal static void CancelIdentityRestart() { restartCall = null; }
        internal static bool IdentityRestartPending { get { return restartCall != null; } }
        /// <summary>
        /// The flag is passed to ServerIdentityRestart.Commit when Main commits the new call.
        /// </summary>
        internal static void IdentityShutdownCompleted() { restartShutdownComplete = true; }

        [STAThread]
        static void Main()
        {
            bool imported = false;
            string backup = null, importFailure = null, identityCall = null, identityId = null;
            bool migrationElevation;
            try
            {
                // TryRead fills the migration fields from the command line; true marks an elevated
                // migration run, which later skips the main window and imports directly.
                migrationElevation = BackupMigrationElevation.TryRead(Environment.GetCommandLineArgs(), out migrationArchive, out migrationHash);
                // Such a run must already be elevated; otherwise it stops with exit code 2 before
                // taking the lease.
                if (migrationElevation && !BackupMigrationElevation.IsAdministrator) throw new UnauthorizedAccessException("The migration import requires Windows administrator approval.");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ARC6 migration import", MessageBoxButtons.OK, MessageBoxIcon.Warning); Environment.ExitCode = 2; return; }
            InstallationLease installLease;
            // A launch with --sign-in only traces the failure, with no dialog; both paths exit
            // with code 2.
            try { installLease = InstallationLease.AcquireForRuntime(AppDomain.CurrentDomain.BaseDirectory); }
            catch (Exception ex) { if (Array.IndexOf(Environment.GetCommandLineArgs(), "--sign-in") < 0) MessageBox.Show(ex.Message, "ARC6 startup stopped", MessageBoxButtons.OK, MessageBoxIcon.Warning); else Trace.TraceWarning("Sign-in startup skipped: {0}", ex.Message); Environment.ExitCode = 2; return; }
            using (installLease)
            {
                ServerDataPaths paths;
                try
                {
                    paths = ServerDataBinding.ResolveInstallation(AppDomain.CurrentDomain.BaseDirectory, ServerDataPaths.DefaultProgramDataRoot());
                    // Recover returns true when it rolled back an interrupted restore; startup
                    // continues either way.
                    if (ArcEngine.ArcDatabase.InstanceBackup.Recover(paths))
                        MessageBox.Show("An interrupted restore was rolled back to the previous files. Recovery copies were retained.", "ARC6 restore recovery", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Only ProgramData-bound layouts have their directory tree, files and log
                    // policy checked.
                    if (paths.UsesProgramData) ValidateBoundTree(paths);
                    ServerIdentity identity = ServerIdentityBootstrap.Resolve(paths.InstallRoot, paths.ConfigRoot);
                    // A --sign-in launch proceeds only when both SignInStartup checks pass; a
                    // missing identity is passed to AllowedLaunch as Guid.Empty.
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "--sign-in") >= 0)
                    {
                        if (!SignInStartup.AllowedLaunch(Environment.GetCommandLineArgs(), identity == null ? Guid.Empty : identity.Id) ||
                            !SignInStartup.Requested(paths.InstallRoot, identity.Id.ToString("D")))
                        {
                            Trace.TraceWarning("Sign-in startup skipped: startup is disabled, installation identity changed, or launch arguments are invalid.");
                            Environment.ExitCode = 2;
                            return;
                        }
                    }
                    // With no stored identity the user is prompted; cancelling ends the process
                    // with no exit code set here and nothing else started.
                    if (identity == null)
                    {
                        identity = PromptServerIdentity();
                        if (identity == null) return;
                    }
                    // A missing config file is created with the identity; an existing one lacking
                    // an identity gets it written; one that has an identity is left unchanged.
                    string configPath = Path.Combine(paths.ConfigRoot, "ArcServerCfg.xml");
                    if (!File.Exists(configPath))
                        ArcServerCfg.CreateInitialConfiguration(configPath, identity);
                    else if (ServerIdentityStore.Read(configPath) == null)
                        ServerIdentityStore.Write(configPath, identity);
                    // Legacy paths depend on the call, so they can only be built after the
                    // identity is settled.
                    if (!paths.UsesProgramData)
                        paths = ServerDataPaths.Legacy(paths.InstallRoot, identity.Call);
                    // The runtimes are configured before the working directory and logging, which
                    // use the instance paths; ConfigureAndWatch also reloads the policy file when
                    // it changes.
                    ServerIdentityRuntime.Configure(identity);
                    ServerDataRuntime.Configure(paths);
                    Directory.SetCurrentDirectory(paths.InstanceRoot);
                    log4net.Config.XmlConfigurator.ConfigureAndWatch(log4net.LogManager.GetRepository(typeof(Program).Assembly), new FileInfo(paths.LogPolicyPath));
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "ARC6 startup stopped", MessageBoxButtons.OK, MessageBoxIcon.Warning); Environment.ExitCode = 2; return; }
                // RunOwnedApplication blocks until the main window closes; the request fields
                // checked below are those set during that session, or the migration read from the
                // command line in an elevated run.
                if (!migrationElevation) RunOwnedApplication();
                if (migrationArchive != null)
                {
                    imported = true;
                    try
                    {
                        // log4net is shut down to close its appenders before instance files are
                        // replaced.
                        log4net.LogManager.Shutdown();
                        // The archive must still hash to the value reviewed when the request was
                        // made; any difference cancels the import.
                        if (ArcEngine.ArcDatabase.InstanceBackup.ArchiveHash(migrationArchive) != migrationHash) throw new InvalidDataException("The reviewed migration archive changed; import cancelled.");
                        // Migrate returns the location of the destination files it displaced,
                        // shown in the completion message.
                        backup = ArcEngine.ArcDatabase.InstanceBackup.Migrate(ServerDataRuntime.Paths, ServerIdentityRuntime.Current, migrationArchive, StartupPortCheck.FindProblem, null);
                        // The identity is re-read from the imported configuration, and its call
                        // and D-format id become arguments for the maintenance tool run after the
                        // lease is released.
                        var importedIdentity = ServerIdentityStore.Read(Path.Combine(ServerDataRuntime.ConfigRoot, "ArcServerCfg.xml")); if (importedIdentity == null) throw new InvalidDataException("Imported server identity could not be read after publication."); identityCall = importedIdentity.Call; identityId = importedIdentity.Id.ToString("D");
                    }
                    catch (Exception ex) { importFailure = ex.Message; }
                }
                else if (restoreArchive != null)
                {
                    try
                    {
                        log4net.LogManager.Shutdown();
                        // Same reviewed-hash check as for migration.
                        if (ArcEngine.ArcDatabase.InstanceBackup.ArchiveHash(restoreArchive) != restoreHash) throw new InvalidDataException("The reviewed backup archive changed; restore cancelled.");
                        // Restore returns where the previous files were kept.
                        string backupPath = ArcEngine.ArcDatabase.InstanceBackup.Restore(ServerDataRuntime.Paths, ServerIdentityRuntime.Current, restoreArchive, null);
                        MessageBox.Show("Restore completed. Previous files are retained at:\r\n" + backupPath + "\r\n\r\nStart this instance manually when ready.", "ARC6 restore", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex) { MessageBox.Show("Restore stopped: " + ex.Message + "\r\nRecovery copies are retained. Review the files before restarting.", "ARC6 restore", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    // A restore always ends the process here, inside the using block, so the lease
                    // is released and nothing is relaunched.
                    return;
                }
                else if (restartCall != null)
                {
                    try
                    {
                        string configPath = Path.Combine(ServerDataRuntime.ConfigRoot, "ArcServerCfg.xml");
                        // Commit receives whether shutdown completed; a false result clears
                        // restartCall so no relaunch follows.
                        if (!ServerIdentityRestart.Commit(configPath, ServerIdentityRuntime.Current, restartCall, restartShutdownComplete))
                            restartCall = null;
                    }
                    catch (Exception ex)
                    {
                        // Clearing the call prevents the relaunch at the end of Main.
                        restartCall = null;
                        MessageBox.Show("The server stopped, but the new identity could not be saved: " + ex.Message + "\r\nThe previous identity is retained. Start ARC6 manually.", "Restart stopped");
                    }
                }
            }
            // Runs after the lease is disposed; the elevated copy is started with the runas verb
            // and arguments built by BackupMigrationElevation, and this process returns without
            // waiting for it.
            if (migrationElevationArchive != null)
            {
                try
                {
                    string arguments = BackupMigrationElevation.Arguments(migrationElevationArchive, migrationElevationHash);
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments) { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Native error code 1223 is given the fixed cancelled-approval text; any other
                    // code shows the exception message.
                    string message = ex.NativeErrorCode == 1223 ? "Administrator approval was cancelled." : ex.Message;
                    MessageBox.Show("Migration was not started. " + message + "\r\n\r\nThe reviewed backup and fresh destination are unchanged. Start ARC6 normally when ready.", "ARC6 migration import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex) { MessageBox.Show("Migration was not started: " + ex.Message + "\r\n\r\nThe reviewed backup and fresh destination are unchanged. Start ARC6 normally when ready.", "ARC6 migration import", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                return;
            }
            // Import results are reported after the lease is released; a failure is shown and ends
            // the process without touching maintenance registration.
            if (imported)
            {
                if (importFailure != null)
                {
                    MessageBox.Show("Migration import stopped: " + importFailure + "\r\nRecovery copies are retained. Review the files before restarting.", "ARC6 migration import", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                try
                {
                    // The maintenance tool sits under a sibling folder named after the install
                    // root with .ARC6-maintenance appended, for example C:\ARC6 gives
                    // C:\ARC6.ARC6-maintenance\Setup.
                    string maintenance = Path.Combine(ServerDataRuntime.Paths.InstallRoot + ".ARC6-maintenance", "Setup", "ARC6-Instance-Maintenance.exe");
                    // The install root and call are quoted; the D-format Guid has no spaces, so it
                    // is passed bare.
                    string arguments = "--reconcile-imported-identity \"" + ServerDataRuntime.Paths.InstallRoot + "\" \"" + identityCall + "\" " + identityId;
                    ProcessStartInfo info = new ProcessStartInfo(maintenance, arguments);
                    info.UseShellExecute = true; info.Verb = "runas"; info.WorkingDirectory = Path.GetDirectoryName(maintenance);
                    // The tool runs elevated and is waited for; a non-zero exit code becomes the
                    // warning below, which still shows the backup path.
                    using (var process = Process.Start(info)) { process.WaitForExit(); if (process.ExitCode != 0) throw new InvalidOperationException("Windows maintenance registration was not updated. Run Setup repair for this stopped instance before starting it."); }
                    MessageBox.Show("Migration import completed. Destination files displaced by the import are retained at:\r\n" + backup + "\r\n\r\nInstalled Apps and shortcuts now identify " + identityCall + ". Sign-in startup is disabled for review. The imported node remains stopped. Do not run the source and destination nodes simultaneously. Start this instance manually when ready.", "ARC6 migration import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("The node data was imported and remains stopped, but maintenance registration needs attention: " + ex.Message + "\r\n\r\nImported data recovery copies are retained at:\r\n" + backup, "ARC6 migration import", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                return;
            }
            // restartCall is still set only when Commit succeeded; the executable is relaunched
            // without arguments.
            if (restartCall != null)
            {
                try { Process.Start(new ProcessStartInfo(Application.ExecutablePath) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = true }); }
                catch (Exception ex) { MessageBox.Show("The server stopped and the new identity was saved, but restart failed: " + ex.Message + "\r\nStart ARC6 manually.", "Restart stopped"); }
            }
        }

        /// <summary>
        /// Shows a modal dialog asking for the callsign and returns a new identity with a fresh
        /// Guid, or null when the dialog is cancelled or closed. Text is upper-cased as typed; Save
        /// closes the dialog only when ServerIdentity.ValidateCall accepts it, and an
        /// ArgumentException is shown as a warning with the dialog left open. The stored call is
        /// the validated value, not the raw text.
        /// </summary>
        private static ServerIdentity PromptServerIdentity()
        {
            using (Form form = new Form { Text = "ARC6 — Server Callsign", Width = 500, Height = 190, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                Label label = new Label { Left = 16, Top = 16, Width = 450, Height = 38, Text = "Enter this server's callsign and optional numeric SSID.\r\nNo connections will start until a valid identity is saved." };
                TextBox input = new TextBox { Left = 16, Top = 60, Width = 440, CharacterCasing = CharacterCasing.Upper };
                Button ok = new Button { Text = "Save", Left = 276, Top = 102 }, cancel = new Button { Text = "Cancel", Left = 370, Top = 102, DialogResult = DialogResult.Cancel };
                ServerIdentity result = null;
                ok.Click += (a, b) => { try { result = new ServerIdentity { Call = ServerIdentity.ValidateCall(input.Text), Id = Guid.NewGuid() }; form.DialogResult = DialogResult.OK; } catch (ArgumentException ex) { MessageBox.Show(form, ex.Message, "Server Callsign", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
                form.Controls.AddRange(new Control[] { label, input, ok, cancel }); form.AcceptButton = ok; form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? result : null;
            }
        }

        /// <summary>
        /// Throws InvalidDataException unless the ProgramData instance tree is intact: required
        /// directories and files exist, none under the instance root is a reparse point, the two
        /// database names are absent or plain files, and the log policy writes only to the expected
        /// log file.
        /// </summary>
        private static void ValidateBoundTree(ServerDataPaths paths)
        {
            foreach (string required in new[] { paths.ConfigRoot, paths.DatabaseRoot, paths.LogRoot, paths.SetupDataRoot, paths.LoginDataRoot, paths.DownloadRoot, paths.CallbookRoot, Path.GetDirectoryName(paths.LogPolicyPath) })
            {
                if (!Directory.Exists(required)) throw new InvalidDataException("ARC6 bound data directory is missing: " + required);
                // Walks from each directory up through its parents while they still start with
                // InstanceRoot; for example with InstanceRoot C:\PD\Node and ConfigRoot
                // C:\PD\Node\Config, Config and Node are checked and the walk stops at C:\PD.
                for (DirectoryInfo item = new DirectoryInfo(required); item != null && item.FullName.StartsWith(paths.InstanceRoot, StringComparison.OrdinalIgnoreCase); item = item.Parent)
                    if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("ARC6 bound data directory is redirected: " + item.FullName);
            }
            foreach (string required in new[] { Path.Combine(paths.ConfigRoot, "ArcServerCfg.xml"), paths.LogPolicyPath })
                if (!File.Exists(required) || (File.GetAttributes(required) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("ARC6 bound data file is missing or redirected: " + required);
            // The database files are optional; a path that exists must be a regular file that is
            // not a reparse point.
            foreach (string database in new[] { "ArClusterDb.sqlite", "ArClusterLocalDb.sqlite" })
            {
                string path = Path.Combine(paths.DatabaseRoot, database);
                if ((File.Exists(path) || Directory.Exists(path)) && (Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
                    throw new InvalidDataException("ARC6 bound database path is redirected or is a directory: " + path);
            }
            // The policy is parsed with DTDs prohibited and no resolver, so no DTD or external
            // entity is loaded.
            XmlDocument policy = new XmlDocument { XmlResolver = null };
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(paths.LogPolicyPath, settings)) policy.Load(reader);
            XmlNode fileNode = policy.SelectSingleNode("/log4net/appender[@name='RollingLogFileAppender']/file/@value");
            // The rolling appender's file must be an absolute path equal, ignoring case, to
            // LogRoot\ArcServer.log after normalisation; a relative value such as
            // logs\ArcServer.log fails IsPathRooted even if it would resolve there.
            if (fileNode == null || !Path.IsPathRooted(fileNode.Value) || !string.Equals(Path.GetFullPath(fileNode.Value), Path.Combine(paths.LogRoot, "ArcServer.log"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ARC6 bound logging policy points outside its log directory.");
        }

        /// <summary>
        /// Runs the main window and returns normally on any failure so Main still handles pending
        /// requests; construction failures are logged and shown in a dialog, message-loop failures
        /// are only logged, and both set exit code 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunOwnedApplication()
        {
            MainForm mainForm;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                mainForm = new MainForm();
            }
            catch (Exception exception)
            {
                Environment.ExitCode = 2;
                log4net.LogManager.GetLogger(typeof(Program)).Fatal("ARC6 startup stopped before the main window was ready.", exception);
                MessageBox.Show("ARC6 could not initialize. No cluster listeners or peer connections were started.\r\n\r\n" +
                    exception.GetBaseException().Message + "\r\n\r\nReview ArcServer.log for the complete error. Keep the installation and upgrade evidence intact.",
                    "ARC6 startup stopped", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                // The form is disposed when Application.Run returns.
                using (mainForm) Application.Run(mainForm);
            }
            catch (Exception exception)
            {
                Environment.ExitCode = 2;
                log4net.LogManager.GetLogger(typeof(Program)).Fatal("Main window message loop stopped unexpectedly.", exception);
            }
        }
    }
}

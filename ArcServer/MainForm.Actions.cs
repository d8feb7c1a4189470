/*
 * Backup, restore, migration and identity-change actions of the main window. CreateBackup runs
 * arc.CreateBackup through RunWithProgress. Restore and migration each pick an archive with
 * ChooseArchive. Review then inspects the archive in a temporary folder and hashes it, Summary
 * shows the manifest for confirmation, and CloseFor receives the Program request together with its
 * cancel counterpart. ChangeIdentity validates a new callsign in a small dialog before it also
 * goes through CloseFor. RunWithProgress is the shared runner for worker-thread jobs, and both
 * CreateBackup and Review depend on it returning false on cancellation or failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ArcEngine.ArcDatabase;
using ArcShared.ArcUtils;

namespace ArcServer
{
    /// <summary>
    /// Backup, restore, migration and identity-change actions of the main window. Creating a
    /// backup runs while the server keeps working; restore, migration and the identity change
    /// are reviewed here and then handed to Program, which carries them out after the window has
    /// closed and the engine has stopped.
    /// </summary>
    internal sealed partial class MainForm
    {
        private void CreateBackup()
        {
            // The default file name is the callsign, a dash, then the local date and time to the
            // minute in yyyyMMdd-HHmm form, with a .zip extension.
            using (var dialog = new SaveFileDialog { Title = "Create Backup", Filter = "Backup archives (*.zip)|*.zip", FileName = arc.Call + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip", OverwritePrompt = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Button2 (No) is the default, so pressing Enter leaves the history out; Cancel
                // abandons the backup.
                var history = MessageBox.Show(this, "Include the spot and message history database?\r\n\r\nThe configuration, user profiles and security state are always included. History can make the backup much larger.",
                    "Create Backup", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (history == DialogResult.Cancel) return;
                var archive = dialog.FileName;
                // On failure or cancellation the success message is skipped; RunWithProgress has
                // already logged and shown any failure.
                if (!RunWithProgress("Create Backup", (token, progress) => arc.CreateBackup(archive, history == DialogResult.Yes, token, progress))) return;
                MessageBox.Show(this, "The verified backup was saved to:\r\n" + archive, "Create Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private string ChooseArchive(string title)
        {
            // Returns null when the dialog is dismissed; every caller stops on null.
            using (var dialog = new OpenFileDialog { Title = title, Filter = "Backup archives (*.zip)|*.zip|All files (*.*)|*.*", CheckFileExists = true })
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }

        /// <summary>
        /// Reads and checks an archive in a scratch folder that is removed afterwards. Returns
        /// null when the check was cancelled or failed (the failure is shown).
        /// </summary>
        private BackupManifest Review(string title, string archive, Func<string, CancellationToken, BackupManifest> inspect, out string hash)
        {
            BackupManifest manifest = null;
            string digest = null;
            // A new Guid gives each review its own scratch folder under the temp path.
            var stage = Path.Combine(Path.GetTempPath(), "arc-backup-review-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Inspection and hashing run on the worker thread. The manifest and digest are
                // captured by the closure and read only after RunWithProgress has returned.
                if (!RunWithProgress(title, (token, progress) =>
                {
                    progress("Checking the backup archive...");
                    manifest = inspect(stage, token);
                    progress("Recording the reviewed archive...");
                    // The hash identifies the exact archive file that was reviewed and is passed
                    // to Program along with the request.
                    digest = InstanceBackup.ArchiveHash(archive);
                }))
                {
                    hash = null;
                    return null;
                }
            }
            finally
            {
                // The scratch folder is removed on success, cancellation and failure alike. A
                // failed removal is only logged, so it does not replace the review's result.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
                catch (Exception ex) { Log.Warn("Could not remove the backup review folder " + stage, ex); }
            }
            hash = digest;
            return manifest;
        }

        private static string Summary(BackupManifest manifest)
        {
            // A manifest with no file list shows a count of 0.
            return "Node: " + manifest.Call + "\r\nCreated: " + manifest.CreatedUtc + " UTC\r\nVersion: " + manifest.Version +
                "\r\nFiles: " + (manifest.Files == null ? 0 : manifest.Files.Count) +
                "\r\nHistory database: " + (manifest.History ? "included" : "not included") +
                "\r\nSecurity state: " + (manifest.SecurityState ? "included" : "not included");
        }

        private void RestoreBackup()
        {
            var archive = ChooseArchive("Restore Backup");
            if (archive == null) return;
            var paths = ServerDataRuntime.Paths;
            string hash;
            var manifest = Review("Restore Backup", archive, (stage, token) =>
            {
                // The inspection and the access check both run inside the worker, so an exception
                // from either one is shown and ends the restore before any confirmation.
                var found = InstanceBackup.Inspect(paths, ServerIdentityRuntime.Current, archive, stage, token);
                InstanceBackup.CheckRestoreAccess(paths, found);
                return found;
            }, out hash);
            if (manifest == null) return;
            if (MessageBox.Show(this, Summary(manifest) + "\r\n\r\nRestore this backup? The server stops now and the restore runs after it has closed. " +
                "The current files are kept as recovery copies. Start the server by hand when the restore has finished.",
                "Restore Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The restore request goes to CloseFor together with its cancel counterpart; the
            // migration below passes the same CancelBackupRestore.
            CloseFor(() => Program.RequestBackupRestore(archive, hash), Program.CancelBackupRestore);
        }

        private void MigrateBackup()
        {
            var archive = ChooseArchive("Migrate from Backup");
            if (archive == null) return;
            var paths = ServerDataRuntime.Paths;
            // Read once and used twice: in the destination check (as its negation) and in the
            // confirmation text.
            var elevation = Program.BackupMigrationRequiresElevation;
            string hash;
            var manifest = Review("Migrate from Backup", archive, (stage, token) =>
            {
                var found = InstanceBackup.InspectMigration(paths, archive, stage, token);
                InstanceBackup.CheckMigrationDestination(paths, ServerIdentityRuntime.Current, found, !elevation);
                return found;
            }, out hash);
            if (manifest == null) return;
            if (MessageBox.Show(this, Summary(manifest) + "\r\n\r\nImport node " + manifest.Call + " into this installation? Its configuration, users and identity replace this fresh installation's. " +
                "The server stops now and the import runs after it has closed" + (elevation ? "; Windows will ask for administrator approval" : "") +
                ". Do not run the source and this node at the same time.",
                "Migrate from Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            CloseFor(() => Program.RequestBackupMigration(archive, hash), Program.CancelBackupRestore);
        }

        private void ChangeIdentity()
        {
            // Stays null unless the OK handler accepts a callsign, and it is used only after the
            // dialog returns OK.
            string call = null;
            using (var form = new Form { Text = "Change Server Callsign", ClientSize = new Size(480, 150), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
            {
                var label = new Label { Left = 16, Top = 12, Width = 450, Height = 40, Text = "New callsign for this server (optional numeric SSID). The server stops and restarts under the new callsign." };
                var input = new TextBox { Left = 16, Top = 58, Width = 448, CharacterCasing = CharacterCasing.Upper, Text = arc.Call };
                var ok = new Button { Text = "Restart", Left = 294, Top = 100, Width = 80 };
                var cancel = new Button { Text = "Cancel", Left = 384, Top = 100, Width = 80, DialogResult = DialogResult.Cancel };
                ok.Click += (sender, args) =>
                {
                    try
                    {
                        var validated = ServerIdentity.ValidateCall(input.Text);
                        // Entering the current callsign (in any letter case) keeps the dialog open
                        // rather than starting a pointless restart.
                        if (string.Equals(validated, arc.Call, StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show(form, "That is the current callsign.", form.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        call = validated;
                        form.DialogResult = DialogResult.OK;
                    }
                    catch (ArgumentException ex) { MessageBox.Show(form, ex.Message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                form.Controls.AddRange(new Control[] { label, input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog(this) != DialogResult.OK) return;
            }
            if (MessageBox.Show(this, "Stop " + arc.Call + " and restart as " + call + "? Connected users and peers are disconnected.",
                "Change Server Callsign", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            CloseFor(() => Program.RequestIdentityRestart(call), Program.CancelIdentityRestart);
        }

        /// <summary>
        /// Runs the work on a worker thread behind a small modal window with its progress text and
        /// a Cancel button. Returns true when it finished; a failure is logged and shown.
        /// </summary>
        private bool RunWithProgress(string title, Action<CancellationToken, Action<string>> work)
        {
            using (var cancel = new CancellationTokenSource())
            using (var form = new Form { Text = title, ClientSize = new Size(460, 110), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ControlBox = false })
            {
                var label = new Label { Left = 16, Top = 16, Width = 428, Height = 40, Text = "Starting..." };
                var stop = new Button { Text = "Cancel", Left = 364, Top = 68, Width = 80 };
                // Cancel only signals the token, and the work must watch for it. The button is
                // disabled so the request is made only once.
                stop.Click += (sender, args) => { stop.Enabled = false; label.Text = "Cancelling..."; cancel.Cancel(); };
                form.Controls.AddRange(new Control[] { label, stop });
                Exception failure = null;
                // Progress text is marshalled to the UI thread with BeginInvoke and is skipped
                // before the form's handle exists.
                Action<string> progress = text => { if (form.IsHandleCreated) form.BeginInvoke(new Action(() => label.Text = text)); };
                // The work starts on Shown, so the handle exists by the time ContinueWith posts
                // Close. ContinueWith runs whether the work succeeded, failed or was cancelled.
                form.Shown += (sender, args) => Task.Run(() => work(cancel.Token, progress)).ContinueWith(task =>
                {
                    // GetBaseException unwraps the AggregateException from the task to the error
                    // that was actually thrown.
                    if (task.Exception != null) failure = task.Exception.GetBaseException();
                    form.BeginInvoke(new Action(form.Close));
                });
                form.ShowDialog(this);
                // A cancellation that surfaces as an exception counts as not finished, but it is
                // not logged or shown as an error.
                if (failure is OperationCanceledException) return false;
                if (failure != null)
                {
                    Log.Error(title + " failed.", failure);
                    MessageBox.Show(this, title + " stopped: " + failure.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // Work that returned normally after Cancel was clicked still counts as not
                // finished.
                return !cancel.IsCancellationRequested;
            }
        }
    }
}

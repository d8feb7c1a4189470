/*
 * Runs a Windows Forms maintenance console that upgrades, rolls back, recovers or moves the data
 * of an existing server installation by launching PowerShell scripts from the kit folder and
 * watching their log. The window reads the installation's sibling maintenance folder (journal JSON
 * files, a restore-point XML registry and checkpoint state) to decide which restore points to list
 * and which buttons to enable. Each button calls Start, which builds one PowerShell command line,
 * starts it as a worker process and starts a 500 ms timer. Poll then feeds the log tail to an
 * UpgradeProgress until the process exits, records the outcome and reloads the selection. While
 * the worker field is non-null, every action stays disabled and closing is refused.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

namespace Arc6Upgrade
{
    /// <summary>Small operational console; every state-changing choice remains explicit.</summary>
    internal sealed class InPlaceUpgradeWindow : Form
    {
        /// <summary>
        /// Version of the running kit assembly, shown in the title and as the candidate version in
        /// the details text.
        /// </summary>
        private static readonly string releaseVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Installation this kit is locked to: either the origin recorded beside the kit's outer
        /// folder or the path passed on the command line. When set, the path box is read-only and
        /// Start refuses any other path.
        /// </summary>
        private readonly string boundInstallation;
        /// <summary>
        /// Guided mode hides the restore, recovery and data controls, and after a successful
        /// upgrade it turns the Upgrade button into Finish.
        /// </summary>
        private readonly bool guided;
        /// <summary>
        /// True when an installation was passed without the rollback flag. The window then only
        /// offers recovery of an interrupted operation.
        /// </summary>
        private readonly bool recoveryOnly;
        /// <summary>
        /// Set by Poll only for a guided upgrade that exited with code 0, reported completion
        /// without failure and left no pending journal. Main turns it into the process exit code.
        /// </summary>
        private bool succeeded;
        /// <summary>
        /// One entry in the restore-point list. Id is passed to the scripts as -RestorePoint,
        /// ToString makes the list show Label, and Removable gates the delete button.
        /// </summary>
        private sealed class RestoreChoice
        {
            public string Id;
            public string Label;
            public bool Removable;
            public override string ToString() { return Label; }
        }

        private readonly TextBox path = new TextBox { Dock = DockStyle.Fill };
        private readonly Label details = new Label { AutoSize = true, Dock = DockStyle.Fill };
        private readonly Label status = new Label { AutoSize = true, Dock = DockStyle.Fill };
        /// <summary>
        /// Every state-changing button requires this box. It is cleared whenever the path or
        /// restore point changes and after each operation finishes, so each action needs a fresh
        /// confirmation.
        /// </summary>
        private readonly CheckBox confirm = new CheckBox { AutoSize = true, Text = "This instance is stopped. Rollback restores the selected binaries, database and configuration together; later data changes are not merged." };
        /// <summary>
        /// Running script process. Non-null means an operation is in flight, which disables all
        /// actions and blocks closing.
        /// </summary>
        private Process worker;
        /// <summary>
        /// Log of the current or last operation. Poll reads its tail, and the support ZIP path is
        /// derived from it.
        /// </summary>
        private string log;
        private string operationMode;

        private readonly ComboBox restorePoint = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly CheckBox shortcut = new CheckBox { AutoSize = true, Checked = true, Text = "Keep a desktop shortcut for this installation" };
        private readonly Button upgrade = new Button { Text = "Upgrade", AutoSize = true };
        private readonly Button rollback = new Button { Text = "Roll back", AutoSize = true };
        private readonly Button removeCheckpoint = new Button { Text = "Delete Selected Checkpoint", AutoSize = true };
        private readonly Button recover = new Button { Text = "Recover interruption", AutoSize = true };
        private readonly Button migrateData = new Button { Text = "Move data to ProgramData", AutoSize = true };
        private readonly Button recoverData = new Button { Text = "Complete interrupted data move", AutoSize = true };
        private readonly Button rollbackData = new Button { Text = "Return to legacy data folder", AutoSize = true };
        private readonly Button rebindData = new Button { Text = "Restore ProgramData copy", AutoSize = true };
        private readonly Button browse = new Button { Text = "Browse…", AutoSize = true };
        private readonly Button logs = new Button { Text = "Open log", AutoSize = true, Enabled = false };
        private readonly Button support = new Button { Text = "Locate support ZIP", AutoSize = true, Enabled = false };
        /// <summary>
        /// Drives Poll every 500 ms. Start starts it, and Poll stops it once the worker has exited.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 500 };
        /// <summary>
        /// Kit folder holding the scripts and helper executable, stored without a trailing
        /// backslash.
        /// </summary>
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        private UpgradeProgress progress;
        private readonly Stopwatch elapsed = new Stopwatch();
        /// <summary>
        /// Wall-clock start passed to the log outcome together with the stopwatch duration.
        /// </summary>
        private DateTimeOffset operationStarted;

        /// <summary>
        /// selected is the installation given on the command line. With rollbackOnly the window is
        /// narrowed to rollback; otherwise a selected path means recovery-only mode.
        /// </summary>
        private InPlaceUpgradeWindow(bool guided, string selected, bool rollbackOnly = false)
        {
            this.guided = guided;
            this.recoveryOnly = selected != null && !rollbackOnly;
            this.boundInstallation = Arc6Update.UpdateOrigin.Read(UpgradeKitPaths.OuterRoot(root));
            // A kit downloaded for one installation refuses a different one. Both paths are
            // compared after full-path normalisation and trimming the trailing backslash, ignoring
            // case.
            if (boundInstallation != null && selected != null && !String.Equals(boundInstallation, Path.GetFullPath(selected).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Recovery selection differs from the downloaded instance.");
            // An explicit selection becomes the bound installation even when no origin was
            // recorded.
            if (selected != null) this.boundInstallation = Path.GetFullPath(selected).TrimEnd('\\');
            Text = "ARC6 " + releaseVersion + (guided ? " — Upgrade setup" : " — Advanced maintenance");
            StartPosition = FormStartPosition.CenterScreen;
            // Respect the user's Windows display size instead of storing a fixed
            // DPI window size.
            Font = new Font("Segoe UI", 12F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(980, 680);
            MinimumSize = new Size(760, 520);

            Panel content = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(18), ColumnCount = 1, RowCount = 10 };
            // Ten auto-sized rows, one per control added below, let the layout grow with wrapped
            // text while the outer panel scrolls.
            for (int i = 0; i < 10; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = "Existing ARC6 installation directory", AutoSize = true });
            TableLayoutPanel target = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
            target.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            target.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            target.Controls.Add(path);
            target.Controls.Add(browse);
            layout.Controls.Add(target);
            layout.Controls.Add(details);
            layout.Controls.Add(restorePoint);
            Label explanation = new Label { AutoSize = true, Dock = DockStyle.Fill, Text = "Custom folders upgrade in place. An x64 upgrade from Program Files (x86) moves to native Program Files; the legacy WELVONEX default becomes AR-Cluster Server. License, accounts and connection settings are preserved. Setup retains the original backup and up to three recent complete checkpoints. You can delete the original backup once a newer complete checkpoint exists. Rollback defaults to the most recent checkpoint and saves the current installation first. ARC6 is not started automatically." };
            layout.Controls.Add(explanation);
            // Caps the checkbox width before the first resize pass so its long text wraps.
            confirm.MaximumSize = new Size(730, 0);
            layout.Controls.Add(confirm);
            layout.Controls.Add(shortcut);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.AddRange(new Control[] { upgrade, rollback, removeCheckpoint, recover, logs, support });
            layout.Controls.Add(buttons);
            Label remediation = new Label { AutoSize = true, Dock = DockStyle.Fill, Text = "Optional data move after a successful upgrade: select the current installed directory, stop ARC6, then move data to ProgramData. Legacy files are retained. Returning to legacy data does not merge changes made after the move." };
            layout.Controls.Add(remediation);
            FlowLayoutPanel dataButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            dataButtons.Controls.AddRange(new Control[] { migrateData, recoverData, rollbackData, rebindData });
            layout.Controls.Add(dataButtons);
            ToolTip dataActionTip = new ToolTip();
            dataActionTip.SetToolTip(rollbackData, "Switch the next startup to the retained legacy data in the installation folder. The ProgramData copy is preserved; changes are not merged.");
            layout.Controls.Add(status);
            content.Controls.Add(layout);
            Controls.Add(content);
            // Caps the labels and checkboxes to the layout's inner width (at least 250).
            // Checkboxes get an explicit height: their text measured with word wrap at 40 pixels
            // narrower (at least 100), plus one font line and 12 pixels. Example: a 944-pixel
            // layout gives 944 − 36 − 8 = 900 pixels of text width.
            EventHandler sizeLayout = delegate
            {
                int textWidth = Math.Max(250, layout.ClientSize.Width - layout.Padding.Horizontal - 8);
                foreach (Control item in new Control[] { details, explanation, status }) { item.MaximumSize = new Size(textWidth, 0); }
                foreach (CheckBox item in new[] { confirm, shortcut })
                {
                    item.AutoSize = false;
                    item.MaximumSize = new Size(textWidth, 0);
                    item.Size = new Size(textWidth, TextRenderer.MeasureText(item.Text, item.Font, new Size(Math.Max(100, textWidth - 40), Int32.MaxValue), TextFormatFlags.WordBreak).Height + item.Font.Height + 12);
                }
            };
            // Rerun on resize, font change and first show, so wrapping follows the DPI-scaled
            // size.
            layout.SizeChanged += sizeLayout;
            FontChanged += sizeLayout;
            Shown += sizeLayout;

            browse.Click += delegate
            {
                // Browsing does nothing for a bound kit.
                if (boundInstallation == null) using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the existing ARC6 installation", ShowNewFolderButton = false }) if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
            };
            // A new path invalidates the confirmation and reloads the restore points and details.
            path.TextChanged += delegate { confirm.Checked = false; RefreshSelection(); };
            confirm.CheckedChanged += delegate { RefreshButtons(); };
            // Choosing another restore point also demands a fresh confirmation.
            restorePoint.SelectedIndexChanged += delegate { confirm.Checked = false; RefreshButtons(); };
            // In guided mode after success, the same button reads Finish and closes the window.
            upgrade.Click += delegate { if (guided && succeeded) Close(); else Start("Upgrade"); };
            rollback.Click += delegate
            {
                RestoreChoice choice = restorePoint.SelectedItem as RestoreChoice;
                // Rollback needs a selected restore point and an explicit Yes.
                if (choice != null && MessageBox.Show(this, "Restore " + choice.Label + "?\r\n\r\nThis restores that checkpoint's binaries, databases and configuration together. Changes since the checkpoint are not merged. The current installation is saved as a checkpoint first.", "Restore complete checkpoint", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) Start("Rollback");
            };
            recover.Click += delegate { Start("Recover"); };
            removeCheckpoint.Click += delegate
            {
                RestoreChoice choice = restorePoint.SelectedItem as RestoreChoice;
                // Removal is offered only for choices that LoadRestoreChoices marked removable.
                if (choice != null && choice.Removable && MessageBox.Show(this, "Permanently remove " + choice.Label + "?\r\n\r\nThe program snapshot and any paired data snapshot will be removed. The newest checkpoint is kept. Estimated space is based on file sizes.", "Remove selected backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) Start("RemoveCheckpoint");
            };
            migrateData.Click += delegate { Start("MigrateData"); };
            recoverData.Click += delegate { Start("RecoverData"); };
            rollbackData.Click += delegate
            {
                if (MessageBox.Show(this, "Returning to legacy data will not merge changes made while using ProgramData. The ProgramData copy is retained for review. Continue?", "Return to legacy data folder", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) Start("RollbackData");
            };
            rebindData.Click += delegate
            {
                if (MessageBox.Show(this, "Restoring the retained ProgramData copy will not merge changes made while using legacy data. Continue?", "Restore ProgramData copy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) Start("RebindData");
            };
            // The log opens in Notepad only if it exists.
            logs.Click += delegate { if (File.Exists(log)) Process.Start(new ProcessStartInfo("notepad.exe", "\"" + log + "\"") { UseShellExecute = true }); };
            // The support ZIP sits beside the log, with .support.zip replacing the log extension.
            // Explorer opens with that file selected.
            support.Click += delegate { string supportZip = Path.ChangeExtension(log, ".support.zip"); if (File.Exists(supportZip)) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + supportZip + "\"") { UseShellExecute = true }); };
            timer.Tick += delegate { Poll(); };
            FormClosed += delegate { timer.Dispose(); dataActionTip.Dispose(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing is cancelled while the worker runs; the user is told to wait for the
                // result.
                if (worker != null) { e.Cancel = true; status.Text = "Maintenance is still running. Wait for its result before closing."; }
            };
            // Recovery-only mode hides everything except the path, confirmation, recover and log
            // buttons.
            if (recoveryOnly)
            {
                Text = "AR-Cluster — Recover interrupted operation";
                explanation.Text = "Recover the interrupted operation for the selected instance. Setup will not perform another upgrade until recovery is complete. Existing journal and preservation checks still apply.";
                confirm.Text = "This selected instance is stopped. Recover its interrupted operation using the retained journal and files.";
                upgrade.Visible = false; rollback.Visible = false; restorePoint.Visible = false; shortcut.Visible = false;
                remediation.Visible = false; dataButtons.Visible = false;
            }
            // Rollback-only mode keeps the restore list and rollback but hides upgrade, recover
            // and the data move.
            if (rollbackOnly)
            {
                Text = "AR-Cluster - Roll back selected instance";
                upgrade.Visible = recover.Visible = false;
                remediation.Visible = dataButtons.Visible = false;
            }
            if (boundInstallation != null)
            {
                // Setting the text raises TextChanged, which already runs RefreshSelection once.
                path.Text = boundInstallation;
                path.ReadOnly = true;
                browse.Enabled = false;
            }
            if (guided)
            {
                // Guided mode shows only the upgrade path; RefreshButtons later shows recover
                // again when a journal is pending.
                restorePoint.Visible = rollback.Visible = recover.Visible = support.Visible = remediation.Visible = dataButtons.Visible = false;
            }
            // Checkpoint deletion is an advanced action, so it is hidden in guided and
            // recovery-only windows.
            removeCheckpoint.Visible = !guided && !recoveryOnly;
            // Initial load for an unbound window. For a bound path this is a second pass.
            RefreshSelection();
        }

        /// <summary>
        /// Sums the Length of every entry in the checkpoint's Files and DataFiles lists. A missing
        /// or null list counts as zero. A non-list field or a negative length yields "size
        /// unavailable". The checked addition throws on overflow, and RefreshSelection shows that
        /// as the details text.
        /// </summary>
        private static string CheckpointSize(Dictionary<string, object> point)
        {
            long total = 0;
            foreach (string field in new[] { "Files", "DataFiles" })
            {
                object value;
                if (!point.TryGetValue(field, out value) || value == null) continue;
                IList files = value as IList;
                if (files == null) return "size unavailable";
                foreach (Dictionary<string, object> item in files)
                {
                    long length = Convert.ToInt64(item["Length"]);
                    if (length < 0) return "size unavailable";
                    checked { total += length; }
                }
            }
            // Example: 1,610,612,736 bytes / 1,073,741,824 = 1.5, shown as "about 1.50 GiB of
            // files".
            return String.Format("about {0:N2} GiB of files", total / (1024.0 * 1024 * 1024));
        }

        /// <summary>
        /// The maintenance folder is a sibling of the installation. Example: C:\Srv\ becomes
        /// C:\Srv.ARC6-maintenance.
        /// </summary>
        private string ControlPath { get { return path.Text.Trim().TrimEnd('\\') + ".ARC6-maintenance"; } }

        /// <summary>
        /// Follows up to two redirections to the maintenance folder that is currently in charge. An
        /// origin marker points back to the source installation's folder. There, a completed
        /// relocation whose destination has no relocation-pending marker moves control to the
        /// destination's folder. Malformed JSON or missing keys throw to the caller.
        /// </summary>
        private string ActiveControlPath()
        {
            string control = ControlPath;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string originPath = Path.Combine(control, "relocation-origin.json");
            if (File.Exists(originPath))
            {
                Dictionary<string, object> origin = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(originPath));
                // Source is an installation path, so the suffix is appended to reach its
                // maintenance folder.
                control = Convert.ToString(origin["Source"]) + ".ARC6-maintenance";
            }
            string relocationPath = Path.Combine(control, "relocation.json");
            if (File.Exists(relocationPath))
            {
                Dictionary<string, object> relocation = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(relocationPath));
                string destination = Convert.ToString(relocation["Destination"]) + ".ARC6-maintenance";
                // Control moves only for a finished move; while the destination still shows a
                // pending marker, the source folder stays active.
                if (Convert.ToString(relocation["State"]) == "Completed" && !File.Exists(Path.Combine(destination, "relocation-pending.json"))) control = destination;
            }
            return control;
        }

        /// <summary>
        /// Rebuilds the restore list from the given maintenance folder. Checkpoints come first in
        /// registry order, then a placeholder if none were listed, then the original backup. The
        /// first item is selected.
        /// </summary>
        private void LoadRestoreChoices(string control)
        {
            restorePoint.Items.Clear();
            string removalPath = Path.Combine(control, "checkpoint-removal.json");
            // An interrupted removal takes priority. Only that removal is offered, marked
            // removable so the delete button can resume it.
            if (File.Exists(removalPath))
            {
                Dictionary<string, object> removal = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(removalPath));
                string id = Convert.ToString(removal["Id"]);
                restorePoint.Items.Add(new RestoreChoice { Id = id, Removable = true, Label = id == "baseline" ? "interrupted original backup removal" : "interrupted checkpoint removal" });
                restorePoint.SelectedIndex = 0;
                return;
            }
            string registryPath = Path.Combine(control, "restore-points.xml");
            string baselineLabel = "Original backup - version unavailable";
            // Without a registry, the original backup is assumed to exist and is listed with its
            // default label.
            bool baselineAvailable = !File.Exists(registryPath);
            string originalSize = null;
            if (File.Exists(registryPath))
            {
                string statePath = Path.Combine(control, "state.json");
                Dictionary<string, string> sizes = new Dictionary<string, string>(StringComparer.Ordinal);
                string newestPoint = null;
                if (File.Exists(statePath))
                {
                    FileInfo stateInfo = new FileInfo(statePath);
                    // Oversized state is rejected before reading; the serializer limits match the
                    // 16 MiB cap.
                    if (stateInfo.Length > 16 * 1024 * 1024) throw new InvalidDataException("The maintenance state is too large.");
                    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 };
                    Dictionary<string, object> state = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(statePath));
                    object points;
                    if (state.TryGetValue("Checkpoints", out points) && points is IList)
                    {
                        foreach (Dictionary<string, object> point in (IList)points)
                        {
                            string id = Convert.ToString(point["Id"]);
                            // The first checkpoint in state.json is treated as the newest and is
                            // never removable.
                            if (newestPoint == null) newestPoint = id;
                            // A duplicate checkpoint Id makes Add throw, which ends the load with
                            // an error shown in the details.
                            sizes.Add(id, CheckpointSize(point));
                        }
                    }
                    // The original backup gets a size, and so becomes removable, only when at
                    // least one checkpoint exists.
                    if (newestPoint != null && state.TryGetValue("BaselineFiles", out points) && points is IList)
                    {
                        object data;
                        state.TryGetValue("BaselineDataFiles", out data);
                        originalSize = CheckpointSize(new Dictionary<string, object> { { "Files", points }, { "DataFiles", data } });
                    }
                }
                // DTDs and external resolution are disabled, and the registry is capped at 16384
                // characters.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16384 };
                XmlDocument registry = new XmlDocument { XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(registryPath, settings)) registry.Load(reader);
                foreach (XmlElement point in registry.SelectNodes("/RestorePoints/Point"))
                {
                    if (point.GetAttribute("Id") == "baseline")
                    {
                        baselineAvailable = true;
                        Version version;
                        // An unparsable Version keeps the "version unavailable" label.
                        if (Version.TryParse(point.GetAttribute("Version"), out version)) baselineLabel = "Original backup: " + version + " - full binaries and data";
                    }
                    else
                    {
                        string created = point.GetAttribute("CreatedUtc");
                        DateTime utc;
                        // Round-trip parsing keeps the UTC kind, so the time converts to local. If
                        // parsing fails, the raw attribute text is shown.
                        if (DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out utc)) created = utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                        string id = point.GetAttribute("Id");
                        // A registry point is removable only if it is not the newest and
                        // state.json lists its files. Only removable points show a size.
                        bool removable = id != newestPoint && sizes.ContainsKey(id);
                        restorePoint.Items.Add(new RestoreChoice { Id = id, Removable = removable, Label = "Checkpoint: " + point.GetAttribute("Version") + " · " + created + " local" + (removable ? " · " + sizes[id] : "") });
                    }
                }
            }
            // Placeholder Id "latest" leaves the choice of the newest checkpoint to the script.
            if (restorePoint.Items.Count == 0) restorePoint.Items.Add(new RestoreChoice { Id = "latest", Label = "Most recent checkpoint (original backup if no later checkpoint exists)" });
            // The original backup is always listed last, so the default selection favours a
            // checkpoint.
            if (baselineAvailable) restorePoint.Items.Add(new RestoreChoice { Id = "baseline", Label = baselineLabel + (originalSize == null ? "" : " · " + originalSize), Removable = originalSize != null });
            restorePoint.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads the restore list and rebuilds the details text: installed file version,
        /// candidate, rollback folder, target architecture and destination. Any exception replaces
        /// the details with its message. The buttons are refreshed either way.
        /// </summary>
        private void RefreshSelection()
        {
            string executable = Path.Combine(path.Text.Trim(), "ArcServer.exe");
            try
            {
                string control = ActiveControlPath();
                LoadRestoreChoices(control);
                string baseline = Path.Combine(control, "baseline");
                // The rollback line has three cases: a baseline folder exists, only state.json
                // exists, or nothing has been backed up yet.
                details.Text = (File.Exists(executable) ? "Installed version: " + FileVersionInfo.GetVersionInfo(executable).FileVersion : "Select the existing installation.") +
                    "\r\nCandidate: " + releaseVersion + " · server identity is preserved" +
                    "\r\nRollback: " + baseline + (Directory.Exists(baseline) ? "\r\nOriginal backup retained; select a complete restore point below." : File.Exists(Path.Combine(control, "state.json")) ? "\r\nSelect an available restore point below." : "\r\nOriginal backup created by verified copy after validation.");
                string plannedLayout = "x86";
                string plannedLayoutPath = Path.Combine(root, "candidate-layout.json");
                // The candidate is x64 if candidate-layout.json contains "x64" anywhere, ignoring
                // case; otherwise x86.
                if (File.Exists(plannedLayoutPath) && File.ReadAllText(plannedLayoutPath).IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0) plannedLayout = "x64";
                string destination = path.Text.Trim();
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).TrimEnd('\\');
                // An x64 upgrade of a folder under Program Files (x86) is shown under native
                // Program Files. Example: "C:\Program Files (x86)\Tools\Srv" becomes "C:\Program
                // Files\Tools\Srv". The one legacy default subpath collapses to its last folder.
                if (plannedLayout == "x64" && programFilesX86.Length > 0 && destination.StartsWith(programFilesX86 + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    string relative = destination.Substring(programFilesX86.Length + 1);
                    if (relative.Equals("WELVONEX\\AR-Cluster Server", StringComparison.OrdinalIgnoreCase)) relative = "AR-Cluster Server";
                    // ProgramW6432 names the 64-bit Program Files even in a 32-bit process. The
                    // special folder is used only if the variable is absent.
                    destination = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), relative);
                }
                details.Text += "\r\nArchitecture: " + plannedLayout + "\r\nDestination: " + destination;
                if (boundInstallation != null) details.Text += "\r\nDownloaded for this installation. The source path is locked.";
            }
            catch (Exception ex) { details.Text = ex.Message; }
            RefreshButtons();
        }

        /// <summary>
        /// Enables buttons from the files in both the active and the path's own maintenance folder.
        /// Every action requires no running worker, a non-blank path and the confirmation box.
        /// Recovery is the only action allowed while a journal is pending.
        /// </summary>
        private void RefreshButtons()
        {
            string control;
            // If the relocation files cannot be read, the path's own folder is used so the buttons
            // still update.
            try { control = ActiveControlPath(); } catch { control = ControlPath; }
            bool idle = worker == null;
            bool hasPath = !String.IsNullOrWhiteSpace(path.Text);
            bool pending = File.Exists(Path.Combine(control, "pending.json"));
            restorePoint.Enabled = idle;
            string active = Path.Combine(ControlPath, "relocation.json");
            // Relocation files in the path's own folder mean this path was a move source. Rollback
            // is then allowed even without state.json.
            bool orphanedSourceActive = File.Exists(active) || File.Exists(Path.Combine(ControlPath, "relocation-origin.json"));
            bool retainingOriginal = false;
            if (File.Exists(active))
            {
                string relocationState = File.ReadAllText(active);
                // A relocation that is retaining its original, with no pending upgrade journal,
                // still permits Upgrade despite being unfinished.
                retainingOriginal = relocationState.IndexOf("\"RetainingOriginal\"", StringComparison.Ordinal) >= 0 && !File.Exists(Path.Combine(ControlPath, "pending.json"));
                // Plain text search: any relocation file lacking both "Completed" and "RolledBack"
                // counts as pending.
                pending |= relocationState.IndexOf("\"Completed\"", StringComparison.Ordinal) < 0 && relocationState.IndexOf("\"RolledBack\"", StringComparison.Ordinal) < 0;
            }
            pending |= File.Exists(Path.Combine(ControlPath, "relocation-pending.json"));
            upgrade.Enabled = idle && hasPath && confirm.Checked && (!pending || retainingOriginal);
            // Rollback builds on the upgrade conditions but never runs while anything is pending,
            // even a retained-original relocation.
            rollback.Enabled = upgrade.Enabled && !pending && restorePoint.SelectedItem != null && (orphanedSourceActive || File.Exists(Path.Combine(control, "state.json")));
            RestoreChoice selected = restorePoint.SelectedItem as RestoreChoice;
            removeCheckpoint.Enabled = idle && hasPath && confirm.Checked && !pending && selected != null && selected.Removable;
            bool removing = File.Exists(Path.Combine(control, "checkpoint-removal.json"));
            // During an interrupted checkpoint removal, only deletion (to resume it) and recovery
            // stay possible.
            if (removing) upgrade.Enabled = rollback.Enabled = false;
            recover.Enabled = idle && hasPath && confirm.Checked && pending;
            if (guided)
            {
                recover.Visible = pending;
                // After a guided success, Finish is always enabled and the confirmation box is
                // hidden.
                if (succeeded) { upgrade.Text = "Finish"; upgrade.Enabled = true; confirm.Visible = false; }
            }
            string executable = Path.Combine(path.Text.Trim(), "ArcServer.exe");
            Version version;
            bool currentArc6 = File.Exists(executable) && Version.TryParse(FileVersionInfo.GetVersionInfo(executable).FileVersion, out version) && version >= new Version(6, 6, 55, 0);
            bool dataActionReady = idle && hasPath && confirm.Checked && !pending && !removing && currentArc6;
            bool programData = dataActionReady && File.Exists(Path.Combine(path.Text.Trim(), "Arc6DataBinding.xml"));
            // Short-circuiting on dataActionReady means the folder is only listed once the
            // executable was found, so it exists.
            bool legacyCopyPresent = dataActionReady && Directory.GetFiles(path.Text.Trim(), ".Arc6DataBinding.rollback-*.xml").Length > 0;
            // Binding file present: only return to legacy. Legacy rollback copy present: only
            // restore the ProgramData copy. Neither: move or complete an interrupted move.
            migrateData.Enabled = dataActionReady && !programData && !legacyCopyPresent;
            recoverData.Enabled = dataActionReady && !legacyCopyPresent;
            rollbackData.Enabled = programData;
            rebindData.Enabled = dataActionReady && !programData && legacyCopyPresent;
        }

        /// <summary>
        /// Wraps text as one PowerShell single-quoted literal by doubling the straight quote and
        /// the typographic single-quote characters PowerShell also accepts as quotes. Example:
        /// O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string Quote(string text) { return "'" + text.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'"; }

        /// <summary>
        /// Starts one operation: checks the bound path, prepares a fresh log, builds the PowerShell
        /// command for the mode and launches the worker. Then it locks the inputs and starts
        /// polling. Any failure before launch only sets the status text and leaves no worker.
        /// </summary>
        private void Start(string mode)
        {
            try
            {
                // Compares the raw box text, which a bound window fills with the bound path and
                // makes read-only.
                if (boundInstallation != null && !String.Equals(path.Text, boundInstallation, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This downloaded kit is bound to a different installation.");
                string logDirectory = Path.Combine(Path.GetFullPath(ControlPath), "SetupLogs");
                string scan = logDirectory;
                // Walks every existing ancestor of the log folder and refuses if any is a reparse
                // point (symbolic link or junction).
                while (scan != null) { if (Directory.Exists(scan) && (File.GetAttributes(scan) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked recovery log path refused."); scan = Path.GetDirectoryName(scan); }
                Directory.CreateDirectory(logDirectory);
                // Example name: upgrade-<UTC stamp>-a1b2c3.log. The six GUID characters keep two
                // starts within the same stamp apart.
                log = Path.Combine(logDirectory, "upgrade-" + InstallerText.UtcStamp(DateTime.UtcNow) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".log");
                bool dataMigration = mode == "MigrateData" || mode == "RecoverData" || mode == "RollbackData" || mode == "RebindData";
                string commandLine;
                if (mode == "RemoveCheckpoint")
                {
                    RestoreChoice choice = (RestoreChoice)restorePoint.SelectedItem;
                    string installation = ActiveControlPath();
                    // Removal targets the installation behind the active maintenance folder, which
                    // after a completed move is the destination, not the typed path.
                    installation = installation.Substring(0, installation.Length - ".ARC6-maintenance".Length);
                    commandLine = UpgradeWorker.TimedCommand(root, "& " + Quote(Path.Combine(root, "upgrade-installation.ps1")) + " -Mode RemoveCheckpoint -InstallationDirectory " + Quote(installation) + " -ConfirmStopped -AcknowledgeRollback -RestorePoint " + Quote(choice.Id), log);
                }
                else if (dataMigration)
                {
                    string action = mode == "MigrateData" ? "Migrate" : mode == "RecoverData" ? "Recover" : mode == "RebindData" ? "Rebind" : "Rollback";
                    // Each data mode has one accepted final result. Recovery also accepts
                    // AlreadyCommitted, and any other result throws inside the command.
                    string expected = mode == "MigrateData" ? "Committed" : mode == "RecoverData" ? "Recovered" : mode == "RebindData" ? "Rebound" : "RolledBack";
                    // On success, prints a PROGRAMDATA|result|installation line for the progress
                    // reader.
                    commandLine = "WriteInstallationStage 'Verifying and copying instance data';$record=& " + Quote(Path.Combine(root, "migrate-programdata.ps1")) + " -Mode " + action + " -InstallationDirectory " + Quote(path.Text.Trim()) + " -ConfirmStopped;if($record.Result -ne '" + expected + "'" + (mode == "RecoverData" ? " -and $record.Result -ne 'AlreadyCommitted'" : "") + "){throw 'Migration did not report its expected final state.'};('PROGRAMDATA|'+$record.Result+'|'+$record.Installation)";
                    commandLine = UpgradeWorker.TimedCommand(root, commandLine, log);
                }
                else
                {
                    // Upgrade, Rollback and Recover send all output streams to the log. Any
                    // failure is appended to the log and sets exit code 1. The support ZIP is
                    // collected in every case, and a failure there is only noted in the log
                    // without changing the exit code. A rollback also appends the metadata refresh
                    // after the output pipeline.
                    commandLine = "$ErrorActionPreference='Stop';$result=0;try { & " + Quote(Path.Combine(root, "upgrade-installation.ps1")) + " -Mode " + mode + " -InstallationDirectory " + Quote(path.Text.Trim()) + " -ConfirmStopped -AcknowledgeRollback" + (mode == "Rollback" ? " -RestorePoint " + Quote(((RestoreChoice)restorePoint.SelectedItem).Id) : "") + (shortcut.Checked ? " -UpdateShortcut" : "") + " *>&1 | Out-File -Width 32767 -Encoding UTF8 -LiteralPath " + Quote(log) + (mode == "Rollback" ? RestoredMetadataCommand(root, path.Text.Trim(), log) : "") + " } catch { $_ | Out-String | Add-Content -LiteralPath " + Quote(log) + ";$result=1 };try { & " + Quote(Path.Combine(root, "collect-upgrade-support.ps1")) + " -LogPath " + Quote(log) + " -InstallationDirectory " + Quote(path.Text.Trim()) + " } catch { 'Support ZIP could not be created: '+$_.Exception.Message | Add-Content -LiteralPath " + Quote(log) + " };exit $result";
                }
                operationStarted = DateTimeOffset.Now;
                elapsed.Restart();
                // The worker's exit code is read by Poll; UpgradeWorker builds the process start
                // info.
                worker = Process.Start(UpgradeWorker.Create(root, commandLine));
                operationMode = mode;
                progress = new UpgradeProgress();
                // Inputs are locked for the run; Poll unlocks them.
                confirm.Enabled = shortcut.Enabled = path.Enabled = browse.Enabled = false;
                logs.Enabled = support.Enabled = false;
                status.Text = progress.Running(elapsed.Elapsed) + "\r\n" + log;
                RefreshButtons();
                timer.Start();
            }
            catch (Exception ex) { status.Text = "Could not start: " + ex.Message; }
        }

        /// <summary>
        /// Timer callback: refreshes progress from the log tail while the worker runs. After exit
        /// it takes a final reading, releases the worker, unlocks the inputs, appends the outcome
        /// to the log and reloads the selection.
        /// </summary>
        private void Poll()
        {
            if (worker == null) return;
            logs.Enabled = File.Exists(log);
            try
            {
                // The log may be locked or briefly unreadable while the script writes; that tick
                // is skipped.
                if (logs.Enabled) progress.Read(UpgradeProgress.ReadTail(log), operationMode);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (!worker.HasExited)
            {
                status.Text = progress.Running(elapsed.Elapsed) + "\r\n" + log;
            }
            else
            {
                try
                {
                    // A final read catches lines written just before the exit.
                    if (File.Exists(log)) progress.Read(UpgradeProgress.ReadTail(log), operationMode);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                int exitCode = worker.ExitCode;
                worker.Dispose();
                worker = null;
                timer.Stop();
                elapsed.Stop();
                confirm.Enabled = shortcut.Enabled = path.Enabled = true;
                // Browsing comes back only for an unbound kit.
                browse.Enabled = boundInstallation == null;
                confirm.Checked = false;
                logs.Enabled = File.Exists(log);
                // A pending journal left behind means the operation is unfinished, whatever the
                // exit code.
                bool pending = File.Exists(Path.Combine(ControlPath, "pending.json"));
                succeeded = guided && operationMode == "Upgrade" && exitCode == 0 && progress.Completed && !progress.Failed && !pending;
                string logError;
                // The restart verification is reported only when nothing is pending. A failed
                // append is shown below the result instead of throwing.
                bool logged = UpgradeLogOutcome.TryAppend(log, operationMode, exitCode == 0 && progress.Completed && !progress.Failed && !pending, pending, out logError, !pending && progress.OriginalRestartVerified, elapsed.Elapsed, operationStarted);
                status.Text = progress.Result(exitCode, pending, operationMode) + "\r\nElapsed: " + elapsed.Elapsed.ToString("hh\\:mm\\:ss") + "\r\n" + log;
                if (!logged) status.Text += "\r\nCould not write the final result to the log: " + logError;
                // RestoredMetadataCommand writes this marker into the log when the restored
                // version could not be reconciled.
                if (operationMode == "Rollback" && File.Exists(log) && UpgradeProgress.ReadTail(log).Contains("RESTORED_METADATA|WARNING")) status.Text += "\r\nFiles were restored; Windows maintenance metadata needs attention. See the metadata log.";
                support.Enabled = File.Exists(Path.ChangeExtension(log, ".support.zip"));
                // Reloads the restore points, which the operation may have changed, and re-enables
                // buttons now that the worker is null.
                RefreshSelection();
            }
        }

        /// <summary>
        /// Returns a PowerShell fragment, starting with ';', that Start appends inside the rollback
        /// try block. If the installation's instance.json exists, it runs the helper with
        /// --refresh-restored-version, hidden, and waits. Output goes to files next to the log. It
        /// appends RESTORED_METADATA|PASS or a WARNING line to the log, so a helper failure never
        /// fails the rollback itself.
        /// </summary>
        internal static string RestoredMetadataCommand(string supportRoot, string installation, string operationLog)
        {
            string root = installation + ".ARC6-maintenance";
            string identity = Path.Combine(root, "instance.json");
            string executable = Path.Combine(supportRoot, "ARC6-Instance-Maintenance.exe");
            string stdout = operationLog + ".metadata.txt";
            string stderr = stdout + ".err";
            return
                ";if(Test-Path -LiteralPath " + Quote(identity) + ") { $metadataProcess=$null;try { $metadataProcess=Start-Process -FilePath " + Quote(executable) +
                " -ArgumentList @('--refresh-restored-version'," + Quote("\"" + installation + "\"") + ") -WorkingDirectory " + Quote(supportRoot) + " -WindowStyle Hidden -Wait -PassThru -RedirectStandardOutput " + Quote(stdout) + " -RedirectStandardError " + Quote(stderr) +
                ";$null=$metadataProcess.Handle;$metadataProcess.Refresh();if($metadataProcess.ExitCode -ne 0){throw ('Restored maintenance version was not reconciled. '+[IO.File]::ReadAllText(" + Quote(stderr) + "))};'RESTORED_METADATA|PASS' | Add-Content -LiteralPath " + Quote(operationLog) +
                " } catch { ('RESTORED_METADATA|WARNING|Files restored; maintenance metadata needs attention: '+$_.Exception.Message) | Add-Content -LiteralPath " + Quote(operationLog) + " } finally { if($metadataProcess){$metadataProcess.Dispose()} } }";
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Without the maintenance argument, only the setup instruction is shown and the
            // process exits with code 3.
            if (!UpgradeKitPaths.MaintenanceRequested(args))
            {
                UpgradeKitPaths.ShowSetupInstruction(AppDomain.CurrentDomain.BaseDirectory);
                return 3;
            }
            bool guided = false;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The second argument, if present, selects the installation; a first argument of
            // --rollback opens the rollback-only window.
            using (InPlaceUpgradeWindow form = new InPlaceUpgradeWindow(guided, args.Length == 2 ? args[1] : null, args[0] == "--rollback"))
            {
                Application.Run(form);
                // Exit code 2 reports a guided run that did not reach a successful upgrade;
                // otherwise 0.
                return guided && !form.succeeded ? 2 : 0;
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using ArcUtils = ArcShared.ArcUtils;

namespace Arc6Upgrade
{
    // The records built are the fuller copies in InstanceCatalog.cs (shared Arc6Upgrade library).
#if INSTANCE_MAINTENANCE_OWN_RECORDS
    /// <summary>
    /// This is an instance registration as read from the catalog. StorageId is null until the data
    /// has moved to ProgramData.
    /// </summary>
    sealed class InstanceRecord
    {
        public int Format { get; set; }
        public string Id { get; set; }
        public string ServerIdentityId { get; set; }
        public bool SupportsDataMove { get; set; }
        public string Call { get; set; }
        public string Installation { get; set; }
        public string DataRoot { get; set; }
        public string Version { get; set; }
        public string InstallerHash { get; set; }
        public bool NativeMaintenance { get; set; }
        public string Shortcut { get; set; }
        public bool? CreateStartMenu { get; set; }
        public bool CreateDesktop { get; set; }
        public string DesktopShortcut { get; set; }
        public string OperatorSid { get; set; }
        public string StartMenuScope { get; set; }
        public string DesktopScope { get; set; }
        public string ShortcutProfileRoot { get; set; }
        public string OperatorPrograms { get; set; }
        public string OperatorDesktop { get; set; }
        public string[] ProgramFiles { get; set; }
        public bool Removed { get; set; }
        public string StorageId { get; set; }
        public string StorageOwner { get; set; }
    }
    /// <summary>
    /// This records a removal in progress, including whether data deletion was chosen, so an
    /// interrupted removal resumes with the same choice.
    /// </summary>
    sealed class RemovalIntent
    {
        public int Format { get; set; }
        public string Id { get; set; }
        public string Installation { get; set; }
        public string DataRoot { get; set; }
        public bool DeleteData { get; set; }
    }
    /// <summary>
    /// This pairs the target registration with the one it replaces, for recovering an interrupted
    /// registration.
    /// </summary>
    sealed class RegistrationRecovery
    {
        public int Format { get; set; }
        public InstanceRecord Target { get; set; }
        public InstanceRecord Previous { get; set; }
    }

#endif
    /// <summary>
    /// Exit code 0 means success. Exit code 2 means any failure, reported on standard error or in a
    /// dialog depending on the mode.
    /// </summary>
    static class InstanceMaintenance
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 4 && args[0] == "--reconcile-imported-identity")
                {
                    using (ArcUtils.InstallationLease.AcquireForMaintenance(args[1]))
                        InstanceCatalog.ReconcileImportedIdentity(args[1], args[2], args[3], Application.ExecutablePath);
                    return 0;
                }
                if (args.Length == 3 && args[0] == "--set-gc")
                {
                    InstanceRecord gcRecord = InstanceCatalog.Read(args[1]);
                    // Changing the runtime mode is refused while any removal or registration is
                    // still pending for this instance.
                    if (gcRecord.Removed || InstanceCatalog.PendingRemoval(gcRecord) != null || InstanceCatalog.PendingRegistration(gcRecord.Installation) != null)
                        throw new InvalidOperationException("Finish the existing instance maintenance operation before changing the runtime mode.");
                    InstanceCatalog.AssertRegistrationOwner(gcRecord);
                    bool server;
                    // The mode word is matched case-insensitively. Anything other than server or
                    // workstation is rejected before the file is touched.
                    if (string.Equals(args[2], "server", StringComparison.OrdinalIgnoreCase)) server = true;
                    else if (string.Equals(args[2], "workstation", StringComparison.OrdinalIgnoreCase)) server = false;
                    else throw new ArgumentException("The garbage collection mode must be workstation or server.");
                    RuntimeGcConfiguration.Write(InstanceCatalog.OwnedPath(gcRecord.Installation, "ArcServer.exe.config"), server);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--refresh-restored-version")
                {
                    // The lease is held across both the running check and the metadata refresh, so
                    // the instance cannot be started between them through the same lease.
                    using (ArcUtils.InstallationLease.AcquireForMaintenance(args[1]))
                    using (Process running = InstanceProcessControl.Find(args[1], null))
                    {
                        if (running != null) throw new InvalidOperationException("Stop this selected instance before restoring maintenance metadata.");
                        InstanceCatalog.SynchronizeRestoredVersion(args[1]);
                    }
                    return 0;
                }
                if (args.Length != 2 || (args[0] != "--manage" && args[0] != "--remove"))
                    throw new ArgumentException("Select an AR-Cluster instance through Windows Installed Apps.");
                InstanceRecord record = InstanceCatalog.Read(args[1]);
                RemovalIntent pendingRemoval = InstanceCatalog.PendingRemoval(record);
                // A record already marked removed may still open the form while its removal marker
                // remains. This lets an interrupted removal be resumed here, while a completed
                // removal is refused.
                if (record.Removed && !File.Exists(Path.Combine(InstanceCatalog.Control(record.Installation), "removal-pending.json")))
                    throw new InvalidOperationException("This instance was already removed; retained data has not been reinstalled.");
                Application.EnableVisualStyles();
                using (Form form = new Form { Text = "AR-Cluster Maintenance — " + record.Call, Width = 780, Height = 340, StartPosition = FormStartPosition.CenterScreen })
                {
                    Label info = new Label { Dock = DockStyle.Fill, Padding = new Padding(16), Text = "Selected instance: " + record.Call + "\r\nVersion: " + record.Version + "\r\nProgram: " + record.Installation + "\r\nData: " + record.DataRoot + "\r\n\r\nOnly this instance is affected. Stop it normally before removal. Update/repair uses its cached Setup and existing configuration; no clean defaults are applied." };
                    if (!record.SupportsDataMove) info.Text += "\r\nProgramData migration requires Update / Repair with the current Setup first.";
                    CheckBox startup = new CheckBox { AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
                    startup.Text = "Start this instance when I sign in (current account)";
                    // Data deletion can be offered only when the instance has verified ProgramData
                    // storage.
                    CheckBox data = new CheckBox { AutoSize = true, Margin = new Padding(0, 6, 0, 6), Text = "Also permanently delete this instance's verified ProgramData (unchecked keeps data)", Enabled = record.StorageId != null };
                    // An earlier removal already fixed the data choice, so resuming it shows and
                    // locks that choice rather than letting it change mid-operation.
                    if (pendingRemoval != null) { data.Checked = pendingRemoval.DeleteData; data.Enabled = false; }
                    FlowLayoutPanel options = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 4, 16, 4) };
                    bool administratorStartup = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                    startup.Text = administratorStartup ? "Start this instance as administrator when I sign in (current account)" : "Start this instance when I sign in (current account)";
                    // Sign-in startup is offered only for a live instance with a server identity,
                    // and only to its recorded operator, or to anyone when no operator is
                    // recorded.
                    startup.Enabled = !record.Removed && pendingRemoval == null && !string.IsNullOrEmpty(record.ServerIdentityId) &&
                        (string.IsNullOrEmpty(record.OperatorSid) || record.OperatorSid == WindowsIdentity.GetCurrent().User.Value);
                    try
                    {
                        if (startup.Enabled)
                        {
                            startup.Checked = ArcUtils.SignInStartup.Requested(record.Installation, record.ServerIdentityId);
                            // When startup is already requested, the label shows the stored mode.
                            // Otherwise it shows the mode a new request would use, which is
                            // whether this process runs as administrator.
                            bool administratorRequested = startup.Checked ? ArcUtils.SignInStartup.RequestedAdministrator(record.Installation, record.ServerIdentityId) : administratorStartup;
                            startup.Text = administratorRequested ? "Start this instance as administrator when I sign in (current account)" : "Start this instance when I sign in (current account)";
                        }
                    }
                    catch { startup.Enabled = false; }
                    // Click fires after the box has toggled, so on failure the check state is
                    // flipped back to match the setting that is actually in effect. On success the
                    // label shows the mode just applied, which is the current process's elevation.
                    startup.Click += delegate { try { ArcUtils.SignInStartup.Set(record.Installation, record.ServerIdentityId, startup.Checked, administratorStartup);
                                startup.Text = administratorStartup ? "Start this instance as administrator when I sign in (current account)" : "Start this instance when I sign in (current account)"; }
                            catch (Exception ex) { startup.Checked = !startup.Checked; MessageBox.Show(form, "Could not change sign-in startup: " + ex.Message, form.Text); } };
                    options.Controls.AddRange(new Control[] { startup, data });
                    FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10) };
                    Button repair = new Button { Text = "Update / Repair...", AutoSize = true };
                    // Data moving is shown only in manage mode. It is enabled only when the
                    // instance is live, still uses its own data location, and was installed by a
                    // Setup that supports the move.
                    Button move = new Button { Text = "Move data to ProgramData...", AutoSize = true, Enabled = !record.Removed && pendingRemoval == null && record.StorageId == null && record.SupportsDataMove, Visible = args[0] == "--manage" };
                    Button stop = new Button { Text = "Stop this instance", AutoSize = true };
                    Button remove = new Button { Text = "Remove program...", AutoSize = true };
                    Button close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
                    repair.Click += delegate {
                        try
                        {
                            // Repair is refused while a removal or registration is still
                            // unfinished, so two maintenance operations never overlap on one
                            // installation.
                            if (record.Removed || pendingRemoval != null || InstanceCatalog.PendingRegistration(record.Installation) != null)
                                throw new InvalidOperationException("Maintenance completion is pending. Resume removal here, or run a fresh downloaded Setup for this same installation to complete registration.");
                            string setup = Path.Combine(InstanceCatalog.Control(record.Installation), "Setup", "ARC6-Setup.exe");
                            string setupVersion = FileVersionInfo.GetVersionInfo(setup).FileVersion;
                            // The version check runs before the hash so that an outdated cached
                            // Setup gets its own message, distinct from a changed one.
                            if (!InstanceCatalog.CachedSetupCanRepair(setupVersion, record.Version))
                                throw new InvalidOperationException("The cached Setup is older than the installed server. Download the current standalone Setup to update or repair this same instance.");
                            // The stored hash must be uppercase hexadecimal with no separators,
                            // since BitConverter output with dashes removed is compared exactly. A
                            // 32-byte digest gives 64 characters.
                            using (FileStream input = File.OpenRead(setup))
                            using (SHA256 sha = SHA256.Create())
                                if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "") != record.InstallerHash) throw new InvalidDataException("Cached Setup changed. Download a fresh installer.");
                            Process.Start(new ProcessStartInfo(setup, "/INSTANCE=" + record.Id) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(setup) });
                            form.Close();
                        }
                        catch (Exception ex) { MessageBox.Show(form, ex.Message, form.Text); }
                    };
                    move.Click += delegate {
                        try
                        {
                            // The registration is re-read at click time instead of trusting the
                            // record loaded when the form opened.
                            InstanceRecord current = InstanceCatalog.ReadDataMoveRegistration(record.Installation, record.Id);
                            if (current.StorageId != null) throw new InvalidOperationException("This instance already uses ProgramData.");
                            using (Process running = InstanceProcessControl.Find(current.Installation, null))
                                if (running != null) throw new InvalidOperationException("Stop this selected instance normally before moving its data. Pause its automatic restart/watchdog first.");
                            string setup = InstanceCatalog.DataMoveSetup(current);
                            Process.Start(new ProcessStartInfo(setup, "/INSTANCE=" + current.Id + " /MOVEDATA=1") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(setup) });
                            form.Close();
                        }
                        catch (Exception ex) { MessageBox.Show(form, ex.Message, "Move data to ProgramData", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    };
                    stop.Click += delegate {
                        try
                        {
                            using (Process running = InstanceProcessControl.Find(record.Installation, null))
                            {
                                if (running == null) { MessageBox.Show(form, "This instance is stopped.", form.Text); return; }
                                // The process id and its UTC start ticks are passed together so a
                                // reused process id cannot be mistaken for this instance.
                                MessageBox.Show(form, InstanceProcessControl.Stop(record.Installation, null, running.Id, running.StartTime.ToUniversalTime().Ticks), form.Text);
                            }
                        } catch (Exception ex) { MessageBox.Show(form, ex.Message, form.Text); }
                    };
                    remove.Click += delegate {
                        try
                        {
                            using (Process running = InstanceProcessControl.Find(record.Installation, null))
                                if (running != null) throw new InvalidOperationException("Stop this selected instance first. Other instances may continue running.");
                            string prompt = "Remove program files and shortcuts for " + record.Call + "?\r\n" + record.Installation + "\r\n" + (data.Checked ? "PERMANENTLY DELETE its data too: " + record.DataRoot : "Keep all configuration, databases, callbooks, welcome files and logs.");
                            if (MessageBox.Show(form, prompt, "Confirm selected-instance removal", MessageBoxButtons.OKCancel, data.Checked ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.OK) return;
                            using (ArcUtils.InstallationLease.AcquireForMaintenance(record.Installation))
                            {
                                // The instance is checked again under the maintenance lease
                                // because it may have restarted between the first check and the
                                // user's confirmation.
                                using (Process running = InstanceProcessControl.Find(record.Installation, null))
                                    if (running != null) throw new InvalidOperationException("The instance restarted; removal refused.");
                                // This marker path is captured before removal begins and deleted
                                // only after data and program removal both succeed, so a failure
                                // at any step leaves the marker in place for a later retry to
                                // resume.
                                string pending = Path.Combine(InstanceCatalog.Control(record.Installation), "removal-pending.json");
                                InstanceCatalog.AssertRegistrationOwner(record);
                                // Removal is recorded, with the chosen data option, before
                                // anything is deleted. Data goes before program files, and the
                                // marker is cleared last.
                                InstanceCatalog.BeginRemoval(record, data.Checked, null);
                                if (data.Checked) InstanceCatalog.RemoveData(record, null);
                                InstanceCatalog.RemovePrograms(record);
                                File.Delete(pending);
                            }
                            MessageBox.Show(form, "Selected program removed. " + (data.Checked ? "Its data was deleted." : "Its data and recovery records were retained."), form.Text);
                            form.Close();
                        }
                        catch (Exception ex) { MessageBox.Show(form, "Removal did not complete: " + ex.Message + "\r\nNo other instance is affected. Retry this same maintenance action after resolving the reported issue.", form.Text); }
                    };
                    actions.Controls.AddRange(new Control[] { repair, move, stop, remove, close });
                    form.Controls.Add(info); form.Controls.Add(options); form.Controls.Add(actions); form.CancelButton = close;
                    form.ShowDialog();
                }
                return 0;
            }
            catch (Exception ex)
            {
                // The command-line modes report errors on standard error for the calling setup.
                // Interactive modes show a dialog instead. Both return exit code 2; success
                // returns 0.
                if (args.Length != 0 && (args[0] == "--refresh-restored-version" || args[0] == "--set-gc" || args[0] == "--reconcile-imported-identity")) Console.Error.WriteLine(ex.Message);
                else MessageBox.Show(ex.Message, "AR-Cluster Maintenance", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
        }
    }

    static class RuntimeGcConfiguration
    {
        internal static void Write(string path, bool server)
        {
            // Preserve unrelated runtime elements and attributes; update only the GC element.
            // DTD processing and resolvers are disabled for this document edit; reject links before reading.
            InstanceCatalog.RejectLinks(path);
            if (!File.Exists(path)) throw new FileNotFoundException("The application runtime configuration is missing.", path);
            // The file size and the reader's character limit are both capped at 1 MiB, which is
            // 1048576.
            if (new FileInfo(path).Length > 1048576L) throw new InvalidDataException("The application runtime configuration is too large.");
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576L };
            var document = new System.Xml.XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(path, settings))
                document.Load(reader);
            var root = document.DocumentElement;
            // Only a document whose root element is configuration is edited. Any other document is
            // rejected rather than rewritten.
            if (root == null || root.Name != "configuration") throw new InvalidDataException("The application runtime configuration has no configuration root element.");
            var runtime = root.SelectSingleNode("runtime") as System.Xml.XmlElement;
            if (runtime == null)
            {
                runtime = document.CreateElement("runtime");
                var userSettings = root.SelectSingleNode("userSettings");
                // A new runtime element goes before userSettings when that element exists, and
                // otherwise at the end of the root.
                if (userSettings == null) root.AppendChild(runtime);
                else root.InsertBefore(runtime, userSettings);
            }
            var gc = runtime.SelectSingleNode("gcServer") as System.Xml.XmlElement;
            if (gc == null)
            {
                gc = document.CreateElement("gcServer");
                // A missing gcServer element is added as the first child of runtime. Existing
                // siblings keep their order.
                runtime.PrependChild(gc);
            }
            gc.SetAttribute("enabled", server ? "true" : "false");
            // The temporary file sits beside the target so File.Replace works within one volume.
            // The random name and CreateNew prevent overwriting an existing file.
            string replacement = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    document.Save(output);
                    // Flushing to disk before the replace means the swapped-in file is complete
                    // even if the system stops right after.
                    output.Flush(true);
                }
                File.Replace(replacement, path, null);
            }
            finally
            {
                // Remove the temporary file if it remains; the final file is only replaced whole.
                if (File.Exists(replacement)) File.Delete(replacement);
            }
        }
    }
}

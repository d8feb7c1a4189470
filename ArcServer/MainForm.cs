/*
 * Runs the server's main window: it creates the engine facade, registers itself as the engine's UI
 * sink, and shows live connections in a tree and configured endpoints in a grid. Engine threads
 * report connections through AddLocalConnect and DeleteLocalConnect, which only touch the
 * concurrent live map and advance a revision counter. A one-second UI timer compares that counter
 * with the last drawn one and rebuilds the tree and grid when they differ or when region lookups
 * have finished. Listeners start only after the window is shown. Closing saves the layout, closes
 * the other windows and then shuts the engine down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ArcEngine;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcInterfaces.Ui;
using ArcServer.ArcForms;
using ArcShared.ArcUtils;
using DockPanelTheme;
using log4net;
using WeifenLuo.WinFormsUI.Docking;

namespace ArcServer
{
    /// <summary>
    /// The server's main window. It builds the engine, starts the listeners once the window is
    /// up, shows the live connections (users, nodes, spot feeds) and the configured endpoints,
    /// hosts the Health panel in a dock panel, and opens every other screen. Closing it stops the
    /// engine; a backup restore, migration or identity change requested here is carried out by
    /// Program after the window has closed.
    /// </summary>
    internal sealed partial class MainForm : Form, IUi
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainForm));
        /// <summary>
        /// Engine facade taken once in the constructor; every view, refresh and menu action reads
        /// from it.
        /// </summary>
        private readonly ArCluster arc;
        /// <summary>
        /// File with the saved window bounds and monitor; the health and exit-confirmation files
        /// share its folder and base name with a different extension.
        /// </summary>
        private readonly string placementPath;
        /// <summary>
        /// Health panel layout file, written at close and read when the window is first shown.
        /// </summary>
        private readonly string healthPath;
        private readonly MenuStrip menu = new MenuStrip();
        private readonly ToolStripMenuItem configuration = new ToolStripMenuItem("Configuration");
        private readonly ToolStripMenuItem healthItem = new ToolStripMenuItem("Health");
        private readonly MinimizeToTray tray;
        private readonly ExitConfirmation exitConfirmation;
        /// <summary>
        /// End users cannot drag panels, so only ShowHealth and ToggleHealth decide where
        /// Connections and Health sit.
        /// </summary>
        private readonly DockPanel dockPanel = new DockPanel { Dock = DockStyle.Fill, DocumentStyle = DocumentStyle.DockingWindow, AllowEndUserDocking = false };
        /// <summary>
        /// No close button plus HideOnClose keeps the connections view from ever being disposed by
        /// the user.
        /// </summary>
        private readonly DockContent connectionsContent = new DockContent { Text = "Connections", TabText = "Connections", CloseButton = false, CloseButtonVisible = false, HideOnClose = true };
        private readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, ShowNodeToolTips = true, HideSelection = false };
        /// <summary>
        /// Columns are added by hand in BuildConnectionsView because AutoGenerateColumns is off.
        /// </summary>
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            AutoGenerateColumns = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            BackgroundColor = SystemColors.Window
        };
        private readonly BindingSource gridSource = new BindingSource();
        /// <summary>
        /// Panel1 holds the tree and keeps its width when the window resizes; its starting width is
        /// set in OnShown.
        /// </summary>
        private readonly SplitContainer connectionsSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1 };
        private readonly Label gridCaption = new Label { Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0) };
        private readonly StatusStrip status = new StatusStrip();
        private readonly ToolStripStatusLabel uptimeLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel usersLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel nodesLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel rateLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel stateLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleRight };
        /// <summary>
        /// Drives RefreshView once a second on the UI thread; started in OnShown and stopped first
        /// thing in OnFormClosed.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Built in the constructor with the row key, the column-value function and a callback that
        /// rewrites the grid caption with the row count.
        /// </summary>
        private readonly ConnectionGridController<EndpointRow> endpoints;
        /// <summary>
        /// Turns user callsigns into region groups; RefreshView drains its finished results each
        /// tick.
        /// </summary>
        private readonly ConnectionRegionLookup regionLookup;
        /// <summary>Live connections as the engine reports them; written from engine threads.</summary>
        private readonly ConcurrentDictionary<Guid, LiveEntry> live = new ConcurrentDictionary<Guid, LiveEntry>();
        /// <summary>Region group of each user callsign, filled by the background lookup.</summary>
        private readonly Dictionary<string, string> regions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Advanced with Interlocked by engine threads on each add and on each delete that removed
        /// something; read with Interlocked.Read on the UI thread.
        /// </summary>
        private long revision;
        /// <summary>
        /// Revision last drawn. Real revisions start at 1, so -1 forces a redraw on the first tick
        /// and after Setup resets it.
        /// </summary>
        private long shownRevision = -1;
        /// <summary>
        /// Created in ShowHealth; null until the window is shown, which ToggleHealth and
        /// SaveHealthPreference check.
        /// </summary>
        private Health health;
        /// <summary>
        /// Set only after InitIoDevices succeeds; until then every enabled endpoint row reads "Not
        /// started".
        /// </summary>
        private bool engineStarted;
        /// <summary>
        /// Set once OnFormClosing accepts the close; it stops RefreshView and tells CloseFor that
        /// the close went through.
        /// </summary>
        private bool closing;

        /// <summary>
        /// One live connection, the UTC time this form learned of it (the fallback connect time in
        /// tooltips) and the revision its add produced, which is handed to the region lookup.
        /// </summary>
        private sealed class LiveEntry
        {
            internal LocalConnect Connect;
            internal DateTime AddedUtc;
            internal long Revision;
        }

        /// <summary>One configured listener or outgoing connection in the endpoints grid.</summary>
        internal sealed class EndpointRow
        {
            public string Name { get; set; }
            public string Kind { get; set; }
            public string Address { get; set; }
            public string Enabled { get; set; }
            public string State { get; set; }
            /// <summary>
            /// The endpoints controller keys rows by this id, as 32 hex digits.
            /// </summary>
            internal Guid ConfigId;
            /// <summary>
            /// Guid.Empty when no live session uses this configuration; the right-click menu then
            /// gets the client configuration instead.
            /// </summary>
            internal Guid LiveId;
            /// <summary>
            /// Callsign for the right-click menu; listener rows leave it null, so they have no
            /// menu.
            /// </summary>
            internal string Call;
            internal ClientIoCfg Client;
        }

        public MainForm()
        {
            // The first use of the facade builds the engine; a failure here stops startup before
            // any window shows (Program reports it).
            arc = ArCluster.Instance;
            placementPath = MainWindowPlacement.SettingsPath(ServerDataRuntime.InstallRoot);
            // Same folder and base name as the placement file; only the extension changes.
            healthPath = Path.ChangeExtension(placementPath, ".health.xml");
            Text = "AR-Cluster Server " + UtilsVersion.ShortVersion + " " + arc.Call;
            Icon = Properties.Resources.HealthOk;
            Size = new Size(1100, 720);
            MinimumSize = new Size(640, 400);
            StartPosition = FormStartPosition.WindowsDefaultLocation;
            ArcShared.Forms.DesktopTypography.Apply(this);

            BuildMenu();
            tray = new MinimizeToTray(this, configuration);
            exitConfirmation = new ExitConfirmation(this, configuration, Path.ChangeExtension(placementPath, ".exit.xml"));

            status.Items.AddRange(new ToolStripItem[] { uptimeLabel, usersLabel, nodesLabel, rateLabel, stateLabel });
            dockPanel.Theme = new PlainDockTheme();
            BuildConnectionsView();
            // Docking runs from the last added control back, so the menu takes the top, the status
            // strip the bottom and the dock panel fills what is left.
            Controls.Add(dockPanel);
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;

            endpoints = new ConnectionGridController<EndpointRow>(grid, gridSource, row => row.ConfigId.ToString("N"), EndpointValue,
                rows => gridCaption.Text = "Configured endpoints: " + rows.Count + " (right-click an outgoing connection for its actions)");
            regionLookup = new ConnectionRegionLookup(LookupRegion, (call, ex) => Log.Warn("Region lookup failed for " + call, ex));
            refreshTimer.Tick += (sender, args) => RefreshView();
            // This is the last step, so engine callbacks that arrive at once already find live and
            // regionLookup built.
            arc.SetUi(this);
        }

        #region IUi

        /// <summary>
        /// Runs on engine threads. A second add with the same id replaces the entry. The revision
        /// change makes the next timer tick redraw; a null connect is ignored.
        /// </summary>
        public void AddLocalConnect(LocalConnect connect)
        {
            if (connect == null) return;
            var entry = new LiveEntry { Connect = connect, AddedUtc = DateTime.UtcNow, Revision = Interlocked.Increment(ref revision) };
            live[connect.Id] = entry;
            // Only user connections get a region lookup, tagged with this entry's revision.
            if (GroupOf(connect.Type) == "Users")
                regionLookup.Queue(connect.Call, entry.Revision);
        }

        /// <summary>
        /// Runs on engine threads. An unknown or already removed id leaves the revision alone, so a
        /// repeated delete causes no redraw.
        /// </summary>
        public void DeleteLocalConnect(Guid guid)
        {
            LiveEntry removed;
            if (live.TryRemove(guid, out removed))
                Interlocked.Increment(ref revision);
        }

        #endregion

        /// <summary>
        /// The status line the log viewer shows in its footer: the ArcServer.log filter state, the
        /// protocol writer and the current health status.
        /// </summary>
        internal static string CaptureLogStatus(ArCluster arc)
        {
            // The parts are joined with " | "; the Health part is left out when arc is null or
            // reports no status.
            var parts = new List<string>
            {
                "ArcServer.log: " + LogFilterStatus.Read(LogManager.GetRepository(typeof(ArCluster).Assembly)),
                "Protocol writer: " + ProtocolTrafficLog.StatusText
            };
            var current = arc == null ? null : arc.GetHealthStatus();
            if (current != null) parts.Add("Health: " + current.Status);
            return string.Join(" | ", parts);
        }

        #region Window life

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A saved placement file wins; the older user settings are read only when it is
            // missing or unreadable.
            var saved = MainWindowPlacement.Read(placementPath);
            if (saved != null)
                MainWindowPlacement.Apply(this, saved);
            else
            {
                // Settings kept by earlier versions are used only until a placement file exists.
                var location = Properties.Settings.Default.MainFormLocation;
                var size = Properties.Settings.Default.MainFormSize;
                // A legacy size is applied only when it is at least MinimumSize (640 by 400); a
                // smaller one, such as an empty 0 by 0, leaves the default placement.
                if (size.Width >= MinimumSize.Width && size.Height >= MinimumSize.Height)
                    MainWindowPlacement.Apply(this, new SavedMainWindowPlacement { Bounds = new Rectangle(location, size), Monitor = Screen.FromPoint(location).DeviceName });
            }
            // Column widths are restored here, before the first grid refresh in OnShown.
            RestoreGridSettings();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The connections view docks as the document only now, when the dock panel has its
            // real size.
            connectionsContent.Show(dockPanel, DockState.Document);
            // The tree gets a third of the width, at most 380 pixels, once the view has its size.
            connectionsSplit.SplitterDistance = Math.Max(connectionsSplit.Panel1MinSize, Math.Min(380, connectionsSplit.Width / 3));
            // Health is placed after the connections view, so its pinned portion is computed from
            // the sized dock panel.
            ShowHealth();
            // One refresh now fills the view before the first timer tick, a second later.
            RefreshView();
            refreshTimer.Start();
            // Listeners, peers, feeds and the API start only once the window is up, so a port
            // problem is reported over a visible window.
            BeginInvoke(new Action(StartEngine));
        }

        /// <summary>
        /// Runs through BeginInvoke once OnShown has returned. On failure engineStarted stays false
        /// and the window stays open, so settings can be corrected under Setup.
        /// </summary>
        private void StartEngine()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                arc.InitIoDevices();
                engineStarted = true;
                stateLabel.Text = "Running";
            }
            catch (Exception ex)
            {
                Log.Error("Starting listeners and connections failed.", ex);
                stateLabel.Text = "Connections not started";
                MessageBox.Show(this, "Listeners and connections could not be started: " + ex.GetBaseException().Message +
                    "\r\n\r\nReview ArcServer.log, correct the settings under Setup and restart the server.", "AR-Cluster", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Another handler already cancelled the close; nothing is saved.
            if (e.Cancel) return;
            // A restore, migration or identity change was already confirmed by its own dialog;
            // a Windows shutdown cannot be asked about.
            var followUp = Program.BackupRestorePending || Program.IdentityRestartPending;
            // Confirmation is skipped for a follow-up request, a Windows shutdown and Task
            // Manager; a declined confirmation cancels before anything is saved.
            if (!followUp && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.TaskManagerClosing && !exitConfirmation.Confirm())
            {
                e.Cancel = true;
                return;
            }
            // From here the close is accepted: RefreshView stops drawing and CloseFor does not
            // withdraw its request.
            closing = true;
            // A failed placement write is logged and the close goes on.
            try { tray.SavePlacement(placementPath); }
            catch (Exception ex) { Log.Warn("Could not save the main window placement.", ex); }
            SaveHealthPreference();
            // Besides column widths this also stores the window location and size in the user
            // settings.
            SaveGridSettings();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            refreshTimer.Stop();
            // The other windows read the engine, so they close before it stops; each is disposed
            // here rather than left to the finalizer at process exit.
            foreach (var other in Application.OpenForms.Cast<Form>().Where(form => form != this && !(form is DockContent)).ToArray())
            {
                try
                {
                    other.Close();
                    if (!other.IsDisposed) other.Dispose();
                }
                catch (Exception ex) { Log.Warn("Closing " + other.Text + " failed.", ex); }
            }
            // The region lookup is disposed before the engine is detached and stopped.
            regionLookup.Dispose();
            // From here the engine no longer reports connections to this form.
            arc.SetUi(null);
            Cursor = Cursors.WaitCursor;
            try
            {
                arc.ShutDown();
                // Only a completed shutdown lets Program save a requested new identity.
                if (Program.IdentityRestartPending) Program.IdentityShutdownCompleted();
            }
            catch (Exception ex)
            {
                // A failed shutdown is only logged; a pending identity change is then not marked
                // as completed.
                Log.Error("Engine shutdown did not complete.", ex);
            }
            finally { Cursor = Cursors.Default; }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Runs a follow-up request and closes the window so Program can carry it out. If the
        /// close does not happen, the request is withdrawn again.
        /// </summary>
        private void CloseFor(Action request, Action withdraw)
        {
            // Close raises FormClosing before it returns, so closing is known on the next line: it
            // stays false when the user declined the exit or another handler cancelled, and
            // withdraw then undoes the request.
            request();
            Close();
            if (!closing) withdraw();
        }

        #endregion

        #region Menus

        /// <summary>
        /// Almost every item goes through Run, so an exception becomes a logged message box instead
        /// of escaping the click handler.
        /// </summary>
        private void BuildMenu()
        {
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Create Backup...", null, (s, a) => Run("Create backup", CreateBackup));
            file.DropDownItems.Add("Restore Backup...", null, (s, a) => Run("Restore backup", RestoreBackup));
            file.DropDownItems.Add("Migrate from Backup of Another Computer...", null, (s, a) => Run("Migrate backup", MigrateBackup));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("Change Server Callsign and Restart...", null, (s, a) => Run("Change server callsign", ChangeIdentity));
            file.DropDownItems.Add(new ToolStripSeparator());
            // Exit takes the normal close path, so OnFormClosing's confirmation and follow-up
            // checks apply.
            file.DropDownItems.Add("Exit", null, (s, a) => Close());

            var view = new ToolStripMenuItem("View");
            healthItem.Click += (s, a) => ToggleHealth();
            view.DropDownItems.Add(healthItem);
            // Viewer windows are modeless and single: ShowSingle calls the factory only when no
            // window of that type is open.
            view.DropDownItems.Add("Network Map", null, (s, a) => Run("Network map", () => ShowSingle(() => new NetworkMapWindow(arc))));
            view.DropDownItems.Add("User Session History", null, (s, a) => Run("User session history", () => ShowSingle(() => new UserSessionHistoryWindow(arc))));
            view.DropDownItems.Add("Node Session History", null, (s, a) => Run("Node session history", () => ShowSingle(() => new NodeSessionHistoryWindow(arc))));
            view.DropDownItems.Add("Security Monitor", null, (s, a) => Run("Security monitor", () => ShowSingle(() => new SecurityMonitorWindow())));
            view.DropDownItems.Add("DX Spot Rate Graph", null, (s, a) => Run("DX spot rate graph", () => ShowSingle(() => new DxSpotRateGraph(arc.GetDxSpotRates))));
            view.DropDownItems.Add("Log Viewer", null, (s, a) => Run("Log viewer", OpenLogViewer));

            var setup = new ToolStripMenuItem("Setup");
            setup.DropDownItems.Add("Setup...", null, (s, a) => Run("Setup", ShowSetup));
            // RBN Feeds opens modally and is disposed when it closes; KeepOnScreen waits for Shown
            // because the window's final location is known only then.
            setup.DropDownItems.Add("RBN Feeds...", null, (s, a) => Run("RBN Feeds", () => { using (var feeds = new RbnFeedsWindow(arc)) { feeds.Shown += (o, e) => KeepOnScreen(feeds); feeds.ShowDialog(this); } }));
            setup.DropDownItems.Add("Local Policy Lists...", null, (s, a) => Run("Local policy lists", () => ShowSingle(() => new LocalPolicyWindow())));
            setup.DropDownItems.Add("Logging Options...", null, (s, a) => Run("Logging options", () => ShowSingle(() => new LoggingOptionsWindow(arc, OpenLogViewer))));

            var tools = new ToolStripMenuItem("Tools");
            tools.DropDownItems.Add(configuration);
            tools.DropDownItems.Add(new ToolStripSeparator());
            tools.DropDownItems.Add("Export User DX Filters...", null, (s, a) => Run("Export user DX filters", ExportDxFilters));
            // Both calls return whether the job was queued, and Queued reports that outcome to the
            // user.
            tools.DropDownItems.Add("Run Node Maintenance Now", null, (s, a) => Run("Node maintenance", () => Queued(ObjectManager.Instance.StartNodeMaintenance(false), "Node maintenance")));
            tools.DropDownItems.Add("Refresh FCC/VE Callbook Now", null, (s, a) => Run("Callbook refresh", () => Queued(ObjectManager.Instance.TryStartFccVeCallsignUpdate(), "The FCC/VE callbook refresh")));

            var help = new ToolStripMenuItem("Help");
            help.DropDownItems.Add("Check for Updates...", null, (s, a) => Run("Check for updates", () => { using (var updates = new UpdateCheckWindow()) updates.ShowDialog(this); }));
            // About shows the long version, the node callsign and the instance folder.
            help.DropDownItems.Add("About AR-Cluster Server", null, (s, a) => MessageBox.Show(this, "AR-Cluster Server " + UtilsVersion.LongVersionAndBits + "\r\nNode " + arc.Call + "\r\n" + ServerDataRuntime.Paths.InstanceRoot, "About", MessageBoxButtons.OK, MessageBoxIcon.Information));

            menu.Items.AddRange(new ToolStripItem[] { file, view, setup, tools, help });
        }

        /// <summary>Runs a menu action; a failure is logged and shown instead of escaping the click.</summary>
        private void Run(string label, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Log.Error(label + " failed.", ex);
                MessageBox.Show(this, label + " failed: " + ex.GetBaseException().Message, "AR-Cluster", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Queued(bool queued, string job)
        {
            // A false result is reported as a warning naming another running job or an offline
            // node as the cause.
            MessageBox.Show(this, queued ? job + " was queued; progress is written to ArcServer.log." : job + " was not queued: another maintenance job is running or the node is offline.",
                "AR-Cluster", MessageBoxButtons.OK, queued ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>One window of each kind: an open one is brought forward instead of opening another.</summary>
        private void ShowSingle<T>(Func<T> create) where T : Form
        {
            // Matching is by type T, so a second open of the same viewer reuses the existing
            // window.
            var open = Application.OpenForms.OfType<T>().FirstOrDefault();
            if (open != null)
            {
                // A minimized window is restored to normal before it is activated.
                if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal;
                open.Activate();
                return;
            }
            var window = create();
            window.Show(this);
            KeepOnScreen(window);
        }

        /// <summary>
        /// Windows keeps a window centred on a smaller owner inside the screen; Mono does not, so
        /// off Windows the window is moved back onto the owner's screen.
        /// </summary>
        internal void KeepOnScreen(Form window)
        {
            // Nothing is moved on Windows NT platforms; only elsewhere is the window clamped.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            var area = Screen.FromControl(this).WorkingArea;
            // Clamps the window into the owner's working area. Example: area 0 to 1920 wide and a
            // 600-wide window at left 1500 gives min(1500, 1320) = 1320, then max(0, 1320) = 1320.
            window.Location = new Point(Math.Max(area.Left, Math.Min(window.Left, area.Right - window.Width)), Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.Height)));
        }

        private void OpenLogViewer()
        {
            // The footer status is passed as a function, so CaptureLogStatus runs each time the
            // viewer asks for it.
            ArcShared.Logging.LogViewer.ShowWindow(this, "ArcServer.log", true, "Combined", () => CaptureLogStatus(arc), arc.Call, UtilsVersion.LongVersion);
        }

        private void ShowSetup()
        {
            // The dialog edits the configuration object taken from arc; ApplyConfiguration runs
            // after it closes whatever the dialog result.
            using (var setup = new SetupWindow(arc.GetArcServerCfg()))
                setup.ShowDialog(this);
            // Listener, link and API changes take effect when Setup closes.
            var notes = arc.ApplyConfiguration();
            // A message appears only when applying produced notes.
            if (notes.Length > 0)
                MessageBox.Show(this, string.Join("\r\n\r\n", notes), "Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Forces the next tick to rebuild the tree and endpoints grid from the new
            // configuration.
            shownRevision = -1;
        }

        private void ExportDxFilters()
        {
            // The suggested file name starts with the node callsign; an existing file needs the
            // user's consent to overwrite.
            using (var dialog = new SaveFileDialog { Title = "Export User DX Filters", Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*", FileName = arc.Call + "-UserDxFilters.txt", OverwritePrompt = true })
            {
                // Cancelling the dialog exports nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                int skipped;
                // count is the number of user records written; skipped counts profiles that could
                // not be read and were listed without a filter.
                var count = arc.ExportUserDxFilters(dialog.FileName, out skipped);
                MessageBox.Show(this, "Exported " + count + " user records to " + dialog.FileName + "." +
                    (skipped > 0 ? "\r\n" + skipped + " unreadable profiles were listed without a filter; their stored settings are unchanged." : ""),
                    "Export User DX Filters", MessageBoxButtons.OK, skipped > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        #endregion

        #region Health dock

        private void ShowHealth()
        {
            HealthDockPreference preference;
            // An unreadable layout file falls back to the default layout instead of stopping
            // startup.
            try { preference = HealthDockPreference.Read(healthPath); }
            catch (Exception ex)
            {
                Log.Warn("Health panel layout unreadable; using the default layout.", ex);
                preference = new HealthDockPreference();
            }
            health = new Health();
            // When the panel asks for a refresh, the dock strip is repainted and the window icon
            // takes the health icon, so the taskbar shows the current status.
            health.StripRefreshRequested += (sender, args) => { dockPanel.Invalidate(true); Icon = health.Icon; };
            // A pinned panel docks on its saved side; only that side's portion is set, from the
            // saved pixel size and the dock panel's current client size.
            if (preference.IsPinned)
            {
                var side = (DockState)Enum.Parse(typeof(DockState), preference.Side);
                if (side == DockState.DockLeft) dockPanel.DockLeftPortion = HealthDockPreference.Fit(preference.Width, dockPanel.ClientSize.Width);
                else if (side == DockState.DockRight) dockPanel.DockRightPortion = HealthDockPreference.Fit(preference.Width, dockPanel.ClientSize.Width);
                else if (side == DockState.DockTop) dockPanel.DockTopPortion = HealthDockPreference.Fit(preference.Height, dockPanel.ClientSize.Height);
                else dockPanel.DockBottomPortion = HealthDockPreference.Fit(preference.Height, dockPanel.ClientSize.Height);
                health.Show(dockPanel, side);
            }
            else
            {
                if (preference.Width > 0) health.AutoHidePortion = HealthDockPreference.Fit(preference.Width, dockPanel.ClientSize.Width);
                // An unpinned panel auto-hides on the right, with its saved width when one was
                // stored.
                health.Show(dockPanel, DockState.DockRightAutoHide);
            }
            // The panel is shown first and then hidden, so it keeps a dock state that ToggleHealth
            // can reopen.
            if (preference.Closed) health.Hide();
            healthItem.Checked = !health.IsHidden;
        }

        private void ToggleHealth()
        {
            if (health == null) return;
            // Show without a state reopens the panel where it was before it was hidden.
            if (health.IsHidden) { health.Show(dockPanel); health.Activate(); }
            else health.Hide();
            healthItem.Checked = !health.IsHidden;
        }

        private static int Pixels(double portion, int available)
        {
            // DockPanel portions above 1 are already pixels; at or below 1 they are fractions of
            // the space. Example: 0.25 of 800 gives 200, while 300 stays 300.
            return (int)Math.Round(portion > 1 ? portion : portion * available);
        }

        private void SaveHealthPreference()
        {
            // Nothing is saved before ShowHealth has run or after the panel is disposed; the
            // previous file then stays.
            if (health == null || health.IsDisposed) return;
            // A hidden panel reports its last visible state, so reopening next time restores the
            // same side.
            var state = health.IsHidden ? health.VisibleState : health.DockState;
            // Only the four docked sides count as pinned; the auto-hide states do not.
            var pinned = state == DockState.DockLeft || state == DockState.DockRight || state == DockState.DockTop || state == DockState.DockBottom;
            var width = Pixels(pinned ? (state == DockState.DockLeft ? dockPanel.DockLeftPortion : dockPanel.DockRightPortion) : health.AutoHidePortion, dockPanel.ClientSize.Width);
            var height = Pixels(state == DockState.DockTop ? dockPanel.DockTopPortion : dockPanel.DockBottomPortion, dockPanel.ClientSize.Height);
            // The side is stored by enum name, which ShowHealth parses back with Enum.Parse.
            var preference = new HealthDockPreference { Side = state.ToString(), Width = width, Height = height, Pinned = pinned, Closed = health.IsHidden };
            try { HealthDockPreference.Write(healthPath, preference); }
            catch (Exception ex) { Log.Warn("Could not save the Health panel layout.", ex); }
        }

        #endregion

        #region Connections view

        private void BuildConnectionsView()
        {
            var split = connectionsSplit;
            var treeCaption = new Label { Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0), Text = "Live connections (right-click a callsign for its actions)" };
            split.Panel1.Controls.Add(tree);
            // Each caption is added after its fill control, so it docks first and claims the top
            // strip.
            split.Panel1.Controls.Add(treeCaption);
            split.Panel2.Controls.Add(grid);
            split.Panel2.Controls.Add(gridCaption);
            connectionsContent.Controls.Add(split);

            // The source carries the row type from the start; Mono's grid binds no cell values
            // when an untyped source gets its list later.
            gridSource.DataSource = typeof(EndpointRow);
            grid.DataSource = gridSource;
            foreach (var column in new[] { "Name", "Kind", "Address", "Enabled", "State" })
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = column, DataPropertyName = column, HeaderText = column, SortMode = DataGridViewColumnSortMode.Programmatic, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = column == "State" ? 260 : 140 });
            grid.CellMouseClick += (sender, args) =>
            {
                // Only right clicks on data rows count; the header row has index -1.
                if (args.Button != MouseButtons.Right || args.RowIndex < 0) return;
                var row = ConnectionGridController<EndpointRow>.ItemAt(grid, args.RowIndex);
                // Listener rows have no callsign and get no menu.
                if (row == null || row.Call == null) return;
                // The clicked row becomes the current one so the menu matches the visible
                // selection; a column index of -1 selects the first cell.
                grid.CurrentCell = grid.Rows[args.RowIndex].Cells[Math.Max(0, args.ColumnIndex)];
                // With no live session the client configuration goes along, so the menu can act on
                // the configured connection.
                ConnectionTooltips.ShowCallMenu(grid, arc, row.LiveId, row.Call, ConnectionTooltips.Configured(row.Kind + "\r\n" + row.Address + "\r\n" + row.State, null),
                    row.LiveId == Guid.Empty ? row.Client : null);
            };
            tree.NodeMouseClick += (sender, args) =>
            {
                // Only connection leaves carry a Guid tag; group and region nodes have none and
                // get no menu.
                if (args.Button != MouseButtons.Right || !(args.Node.Tag is Guid)) return;
                tree.SelectedNode = args.Node;
                var id = (Guid)args.Node.Tag;
                LiveEntry entry;
                // The connection may have gone since the last rebuild; then no menu appears.
                if (live.TryGetValue(id, out entry))
                    ConnectionTooltips.ShowCallMenu(tree, arc, id, entry.Connect.Call, args.Node.ToolTipText);
            };
        }

        private static string GroupOf(UiConnectType type)
        {
            // Telnet, AGW/BPQ and client inbound sessions are users, outgoing spot-sucker links
            // are spot feeds, Unknown is Other, and any other type counts as a node.
            switch (type)
            {
                case UiConnectType.TelnetIn:
                case UiConnectType.AgwBpqIn:
                case UiConnectType.Arc6ClientIn:
                    return "Users";
                case UiConnectType.SpotSuckerOut:
                    return "Spot Feeds";
                case UiConnectType.Unknown:
                    return "Other";
                default:
                    return "Nodes";
            }
        }

        private string LookupRegion(string call)
        {
            // Returns null when the engine finds no entry for the call, which RefreshView turns
            // into "Unknown location"; an empty country name falls back to the Cty code.
            string state;
            var cty = arc.LookupCallRegion(call, out state);
            return cty == null ? null : ConnectionRegionGroup.Key(cty.Cty, state, string.IsNullOrEmpty(cty.Country) ? cty.Cty : cty.Country);
        }

        /// <summary>
        /// Once a second: takes finished region lookups, rebuilds the tree when the connection set
        /// changed, refreshes the endpoints grid and tooltips, and the status bar.
        /// </summary>
        private void RefreshView()
        {
            // Ticks after disposal or during the close are ignored.
            if (IsDisposed || closing) return;
            Tuple<string, long, string> result;
            var regionsChanged = false;
            // Drains every finished lookup: Item1 is the callsign and Item3 the region group, with
            // null shown as "Unknown location". The dictionary ignores case, so one region serves
            // all spellings of a call.
            while (regionLookup.TryDequeue(out result))
            {
                regions[result.Item1] = result.Item3 ?? "Unknown location";
                regionsChanged = true;
            }
            var current = Interlocked.Read(ref revision);
            // Redraws when a connection was added or removed, or a user's region became known.
            if (current != shownRevision || regionsChanged)
            {
                shownRevision = current;
                RebuildTree();
                RefreshEndpoints();
            }
            else if (DateTime.UtcNow.Second % 5 == 0)
                RefreshEndpoints();
            // Tooltips and the status bar are rebuilt on every tick from current engine data.
            RefreshTooltips();
            RefreshStatus();
        }

        private void RebuildTree()
        {
            // Groups the user closed stay closed, found by node names (group, region or feed
            // group), which survive the rebuild although captions carry changing counts; every
            // other group with entries opens.
            var collapsed = new HashSet<string>(AllNodes(tree.Nodes).Where(n => n.Nodes.Count > 0 && !n.IsExpanded).Select(KeyOf));
            // Nodes are recreated below, so the selection is remembered by its Tag, the connection
            // id.
            var selected = tree.SelectedNode == null ? null : tree.SelectedNode.Tag;
            // BeginUpdate holds painting through the clear and refill; EndUpdate runs in finally
            // even if a step throws.
            tree.BeginUpdate();
            try
            {
                tree.Nodes.Clear();
                var groups = new Dictionary<string, TreeNode>();
                // The four groups are recreated each time in a fixed order; Other is added to the
                // tree only when it has entries.
                foreach (var name in new[] { "Users", "Nodes", "Spot Feeds", "Other" })
                    groups[name] = new TreeNode(name) { Name = name };
                // Ordered by callsign ignoring case, so leaves are alphabetical within each
                // subgroup and subgroups appear in the order of their first member.
                foreach (var entry in live.Values.OrderBy(e => e.Connect.Call, StringComparer.OrdinalIgnoreCase))
                {
                    var connect = entry.Connect;
                    var engine = arc.GetArcBaseById(connect.Id);
                    var group = GroupOf(connect.Type);
                    TreeNode parent = groups[group];
                    string subgroup = null;
                    if (group == "Users")
                    {
                        string region;
                        // A user whose lookup has not finished sits under "Locating..." until
                        // RefreshView receives the region.
                        subgroup = regions.TryGetValue(connect.Call, out region) ? region : "Locating...";
                    }
                    else if (group == "Spot Feeds")
                        subgroup = ConnectionTooltips.SpotFeedGroup(engine == null || engine.Io == null ? null : engine.Io.IoCfg as ClientIoCfg);
                    if (subgroup != null)
                    {
                        // Subgroups are found by key, which is their name, and are created on the
                        // first member.
                        var child = parent.Nodes[subgroup];
                        if (child == null)
                        {
                            child = parent.Nodes.Add(subgroup, subgroup);
                            if (group == "Spot Feeds") child.ToolTipText = ConnectionTooltips.SpotFeedGroupHelp(subgroup);
                        }
                        parent = child;
                    }
                    // A leaf's key is the connection id as 32 hex digits and its text is the
                    // callsign.
                    var node = parent.Nodes.Add(connect.Id.ToString("N"), connect.Call);
                    node.Tag = connect.Id;
                    node.ToolTipText = Describe(entry, engine);
                }
                foreach (var group in groups.Values)
                {
                    // Only leaves tagged with a Guid are counted, at any depth. Example: two
                    // regions holding 3 and 2 users give "Users (5)".
                    group.Text = group.Name + " (" + AllNodes(group.Nodes).Count(n => n.Tag is Guid) + ")";
                    if (group.Name != "Other" || group.Nodes.Count > 0) tree.Nodes.Add(group);
                }
                foreach (var node in AllNodes(tree.Nodes))
                {
                    // Every group with children opens unless its path key was collapsed before the
                    // rebuild.
                    if (node.Nodes.Count > 0 && !collapsed.Contains(KeyOf(node)))
                        node.Expand();
                    if (selected != null && selected.Equals(node.Tag)) tree.SelectedNode = node;
                }
            }
            finally { tree.EndUpdate(); }
        }

        private static string KeyOf(TreeNode node)
        {
            // Builds a path of node names, such as "Users/Locating..." for that region node; names
            // do not change with the counts in captions.
            return node.Parent == null ? node.Name : KeyOf(node.Parent) + "/" + node.Name;
        }

        private static List<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            // Depth-first, each parent before its children.
            var all = new List<TreeNode>();
            foreach (TreeNode node in nodes)
            {
                all.Add(node);
                all.AddRange(AllNodes(node.Nodes));
            }
            return all;
        }

        private string Describe(LiveEntry entry, ArcConnect engine)
        {
            // Marks a node that connected in PC92 state, which TreeDescription uses.
            var pc9x = engine != null && engine.ConnectState == ConnectStateType.Pc92Node;
            // The engine's connect time is preferred; when it is unset (MinValue) or unknown, the
            // time this form learned of the connection is used.
            var connected = engine != null && engine.Io != null && engine.Io.ConnectDts != DateTime.MinValue ? engine.Io.ConnectDts : entry.AddedUtc;
            // Peer software is a node's; user sessions carry no meaningful version.
            var software = engine == null || GroupOf(entry.Connect.Type) != "Nodes" ? null : engine.SwVersion;
            var text = ConnectionTooltips.Live(ConnectionTooltips.TreeDescription(entry.Connect.Type, pc9x), software, connected);
            // The address line appears only when the engine knows an endpoint.
            if (engine != null && engine.Io != null && !string.IsNullOrEmpty(engine.Io.EndPoint)) text += "\r\nAddress " + engine.Io.EndPoint;
            return text;
        }

        private void RefreshTooltips()
        {
            foreach (var node in AllNodes(tree.Nodes))
            {
                // Group and region nodes are skipped; a leaf whose connection is gone keeps its
                // old text until the next rebuild.
                if (!(node.Tag is Guid)) continue;
                LiveEntry entry;
                if (live.TryGetValue((Guid)node.Tag, out entry))
                    node.ToolTipText = Describe(entry, arc.GetArcBaseById(entry.Connect.Id));
            }
        }

        private void RefreshEndpoints()
        {
            var cfg = arc.GetArcServerCfg();
            // Whether PC9x is enabled changes how GridDescription names each endpoint kind.
            var pc9x = cfg.PcxxCfg != null && cfg.PcxxCfg.EnablePc9x;
            // Which live session belongs to which configured endpoint, by configuration id.
            var sessions = new Dictionary<Guid, List<ArcConnect>>();
            // Maps each live session to the configuration it came from; sessions without an
            // engine, I/O or configuration are left out.
            foreach (var id in live.Keys)
            {
                var engine = arc.GetArcBaseById(id);
                if (engine == null || engine.Io == null || engine.Io.IoCfg == null) continue;
                List<ArcConnect> list;
                if (!sessions.TryGetValue(engine.Io.IoCfg.Id, out list)) sessions[engine.Io.IoCfg.Id] = list = new List<ArcConnect>();
                list.Add(engine);
            }
            var rows = new List<EndpointRow>();
            // One row per configured listener, whether enabled or not.
            foreach (var server in cfg.IoDevices.Server.List)
            {
                List<ArcConnect> attached;
                var count = sessions.TryGetValue(server.Id, out attached) ? attached.Count : 0;
                // Example State for an enabled listener after start: 1 session gives "1 session",
                // 0 gives "0 sessions".
                rows.Add(new EndpointRow
                {
                    ConfigId = server.Id, Name = string.IsNullOrEmpty(server.Description) ? server.Type.ToString() : server.Description,
                    Kind = ConnectionTooltips.GridDescription(server.Type.ToString(), true, pc9x),
                    Address = server.Type == ServerIoType.AgwBpqTcp ? "127.0.0.1:" + server.Port : "port " + server.Port,
                    Enabled = server.Enabled ? "Yes" : "No",
                    State = !server.Enabled ? "Disabled" : !engineStarted ? "Not started" : count + (count == 1 ? " session" : " sessions")
                });
            }
            // One row per configured outgoing connection; only the first attached session is used.
            foreach (var client in cfg.IoDevices.Client.List)
            {
                List<ArcConnect> attached;
                var session = sessions.TryGetValue(client.Id, out attached) ? attached[0] : null;
                string state;
                // RBN feeds take their state from arc before the Enabled check; others go
                // Disabled, then Connected (with local time when known), then Not connected or Not
                // started.
                if (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(client)) state = arc.RbnFeedStatus(client.Id);
                else if (!client.Enabled) state = "Disabled";
                else if (session != null) state = "Connected" + (session.Io.ConnectDts == DateTime.MinValue ? "" : " since " + session.Io.ConnectDts.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                else state = engineStarted ? "Not connected" : "Not started";
                // Call falls back from the live session's call to ConnectTo and then to the
                // description, so an unconnected client still gets a menu.
                rows.Add(new EndpointRow
                {
                    ConfigId = client.Id, Client = client, LiveId = session == null ? Guid.Empty : session.Id,
                    Call = session != null ? session.Call : (string.IsNullOrEmpty(client.ConnectTo) ? client.Description : client.ConnectTo),
                    Name = string.IsNullOrEmpty(client.Description) ? client.ConnectTo : client.Description,
                    Kind = ConnectionTooltips.GridDescription(client.Type.ToString(), false, pc9x),
                    Address = client.IpAddress + ":" + client.Port,
                    Enabled = client.Enabled ? "Yes" : "No",
                    State = state
                });
            }
            // The controller receives the whole new row list on each refresh.
            endpoints.Refresh(rows);
        }

        private static object EndpointValue(EndpointRow row, string column)
        {
            // The controller asks for cell values by column name; an unknown name gives null.
            switch (column)
            {
                case "Name": return row.Name;
                case "Kind": return row.Kind;
                case "Address": return row.Address;
                case "Enabled": return row.Enabled;
                case "State": return row.State;
                default: return null;
            }
        }

        private void RefreshStatus()
        {
            try
            {
                // When the data cannot be read, the failure is logged at debug level and the
                // labels keep their last text.
                var data = arc.GetStatusBarData();
                var up = data.Uptime;
                // Example: 1 day, 2 h 3 min 4 s shows "Up 1d 02:03:04"; under a day the day part
                // is dropped.
                uptimeLabel.Text = "Up " + (up.Days > 0 ? up.Days + "d " : "") + up.ToString(@"hh\:mm\:ss");
                usersLabel.Text = "Users: " + data.UserCnt;
                // Each counter turns dark orange when the engine flags it as an alert.
                usersLabel.ForeColor = data.AlertUserCnt ? Color.DarkOrange : SystemColors.ControlText;
                nodesLabel.Text = "Nodes: " + data.NodeCnt;
                nodesLabel.ForeColor = data.AlertNodeCnt ? Color.DarkOrange : SystemColors.ControlText;
                rateLabel.Text = "DX rate: " + data.DxRate;
                rateLabel.ForeColor = data.AlertDxRate ? Color.DarkOrange : SystemColors.ControlText;
            }
            catch (Exception ex)
            {
                Log.Debug("Status bar data unavailable: " + ex.Message);
            }
        }

        /// <summary>Column widths of the endpoints grid, kept as "name=width" lines in the user settings.</summary>
        private void RestoreGridSettings()
        {
            var saved = Properties.Settings.Default.MainFormGridSettings;
            // Null when no widths were ever saved; the default widths then stay.
            if (saved == null) return;
            foreach (var line in saved)
            {
                var parts = (line ?? "").Split('=');
                int width;
                // Only "name=width" lines with a known column and a width from 20 to 4000 apply.
                // Example: "State=260" applies; "State=5", "Gone=100" or a name containing "=" are
                // ignored.
                if (parts.Length == 2 && grid.Columns.Contains(parts[0]) && int.TryParse(parts[1], out width) && width >= 20 && width <= 4000)
                    grid.Columns[parts[0]].Width = width;
            }
        }

        private void SaveGridSettings()
        {
            try
            {
                var widths = new StringCollection();
                foreach (DataGridViewColumn column in grid.Columns) widths.Add(column.Name + "=" + column.Width);
                var settings = Properties.Settings.Default;
                settings.MainFormGridSettings = widths;
                // When maximized or minimized the restore bounds are stored, so the normal size
                // and place return next time.
                var normal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                settings.MainFormLocation = normal.Location;
                settings.MainFormSize = normal.Size;
                // Saving writes the user settings; any failure in this method is logged and does
                // not stop the close.
                settings.Save();
            }
            catch (Exception ex) { Log.Warn("Could not save the main window grid settings.", ex); }
        }

        #endregion
    }
}

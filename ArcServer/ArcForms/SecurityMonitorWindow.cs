/*
 * Shows a tabbed window of security decision data from the cluster's security snapshot: decision
 * totals, recent identities, cooldowns and IP quarantines, each in its own read-only grid. A
 * five-second timer fetches a new snapshot with RefreshSnapshot, and RenderSnapshot binds only the
 * visible tab's grid, through BindIfChanged and Bind, so unchanged data is not rebound. Per-grid
 * sort, column width, order and visibility live in the layouts dictionary; Bind and CaptureColumns
 * copy them between grid and preference. SaveGrids writes them on closing and the constructor
 * reads them back. Row menus and dialogs add copying, details, IP checks, blocking actions and log
 * lookups.
 */
using ArcEngine;
using ArcEngine.ArcObjs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using log4net;
using ArcShared.Forms;
using ArcShared.ArcUtils;
using ArcShared.Logging;

namespace ArcServer.ArcForms
{
    internal sealed class SecurityMonitorWindow : Form
    {
        /// <summary>
        /// Caption text is rebuilt on every render; the fixed height fits its three explanatory
        /// lines plus the pause and count line.
        /// </summary>
        private readonly Label caption = new Label { Dock = DockStyle.Top, Height = 65, Padding = new Padding(8) };
        private readonly DataGridView summary = Grid(typeof(SecuritySummaryRow));
        private readonly DataGridView recent = Grid(typeof(SecurityEventRow));
        private readonly DataGridView cooldowns = Grid(typeof(SecurityCooldownRow));
        /// <summary>
        /// One hidden label per grid, shown in place of rows when the grid's row set is empty;
        /// keyed by grid so SetEmptyState can find it.
        /// </summary>
        private readonly Dictionary<DataGridView, Label> emptyStates = new Dictionary<DataGridView, Label>();
        /// <summary>
        /// Last unsorted row array bound to each grid, kept so BindIfChanged can skip rebinding
        /// identical data and SaveGrids can tell which grids were ever bound.
        /// </summary>
        private readonly Dictionary<DataGridView, Array> boundRows = new Dictionary<DataGridView, Array>();
        /// <summary>
        /// Five-second poll; the Tick handler skips the refresh while the user is interacting with
        /// the window.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 5000 };
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly ComboBox filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        private readonly ComboBox actionFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 95 };
        private readonly ComboBox protectionFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 165 };
        private readonly CheckBox hideSenders = new CheckBox { Text = "Hide observed sender warnings", AutoSize = true };
        /// <summary>
        /// Sort and column layout for each of the four grids, loaded from the saved preference file
        /// or defaulted in the constructor.
        /// </summary>
        private readonly Dictionary<DataGridView, SecurityGridPreference> layouts = new Dictionary<DataGridView, SecurityGridPreference>();
        private readonly DataGridView quarantines = Grid(typeof(SecurityQuarantineRow));
        private SecuritySnapshot snapshot;
        private bool paused;
        /// <summary>
        /// Set while the protection dropdown's items are rebuilt, so the SelectedIndexChanged
        /// events that rebuild raises do not start a nested render.
        /// </summary>
        private bool updatingProtectionChoices;
        private ContextMenuStrip columnMenu;
        /// <summary>
        /// Context menus attached to the grids; they are disposed explicitly when the form is
        /// disposed.
        /// </summary>
        private readonly List<ContextMenuStrip> rowMenus = new List<ContextMenuStrip>();

        private static string GridPreferencePath
        {
            // Swaps the last extension of the monitor path, so a monitor path ending
            // "name.security-monitor.xml" becomes "name.security-monitor.grid.xml".
            get { return Path.ChangeExtension(PreferencePath, ".grid.xml"); }
        }

        private static string PreferencePath
        {
            get
            {
                // Derived from the main window's settings path by swapping its extension, which
                // keeps the monitor's placement file beside the main settings.
                return Path.ChangeExtension(MainWindowPlacement.SettingsPath(ServerDataRuntime.InstallRoot), ".security-monitor.xml");
            }
        }

        /// <summary>
        /// Builds a grid whose columns mirror the public properties of rowType, one text column per
        /// property with DataPropertyName set for binding. AutoGenerateColumns is off, so binding
        /// never adds or removes columns, and each column's Name equals the property name used by
        /// sort and layout preferences. The two timestamp columns get a fixed UTC format, and a
        /// divider double-click sizes a column to its content capped at 600 pixels.
        /// </summary>
        private static DataGridView Grid(Type rowType)
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeColumns = true,
                AllowUserToOrderColumns = true,
                RowHeadersVisible = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText
            };
            foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(rowType))
            {
                DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn
                {
                    Name = p.Name,
                    DataPropertyName = p.Name,
                    HeaderText = SecurityMonitorView.ColumnTitle(p.Name),
                    ToolTipText = SecurityMonitorView.ColumnTitle(p.Name),
                    ValueType = p.PropertyType
                };
                if (p.Name == "LastUtc" || p.Name == "ExpiresUtc")
                {
                    c.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss 'UTC'";
                }
                grid.Columns.Add(c);
            }
            grid.ColumnDividerDoubleClick += delegate(object sender, DataGridViewColumnDividerDoubleClickEventArgs e)
            {
                // A negative index means the row-header divider, which has no column to resize.
                if (e.ColumnIndex < 0)
                {
                    return;
                }
                // Marks the event handled so the grid's own autosize does not run after this
                // capped version.
                e.Handled = true;
                grid.AutoResizeColumn(e.ColumnIndex, DataGridViewAutoSizeColumnMode.AllCells);
                grid.Columns[e.ColumnIndex].Width = Math.Min(600, grid.Columns[e.ColumnIndex].Width);
            };
            return grid;
        }

        /// <summary>
        /// Builds the controls, restores saved grid and filter preferences, and wires events; the
        /// first snapshot is not fetched until Shown.
        /// </summary>
        public SecurityMonitorWindow()
        {
            Text = "Security Monitor";
            Size = new Size(1100, 680);
            MinimumSize = new Size(700, 450);
            StartPosition = FormStartPosition.CenterScreen;
            SecurityMonitorPreference grids;
            try
            {
                grids = SecurityMonitorView.Read(GridPreferencePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is System.Xml.XmlException)
            {
                LogManager.GetLogger(typeof(SecurityMonitorWindow)).Warn("Could not read Security Monitor grid preferences; using defaults.", ex);
                grids = new SecurityMonitorPreference();
            }
            foreach (var pair in new[] {
                Tuple.Create(summary, "summary"), Tuple.Create(recent, "recent"),
                Tuple.Create(cooldowns, "cooldowns"), Tuple.Create(quarantines, "quarantines")
            })
            {
                DataGridView grid = pair.Item1;
                // Each grid is matched to its saved layout by fixed name; a missing entry gets a
                // default sort column and an empty column list, so Bind falls back to default
                // widths.
                layouts[grid] = grids.Grids.FirstOrDefault(g => g.Name == pair.Item2) ?? new SecurityGridPreference
                {
                    Name = pair.Item2,
                    SortColumn = pair.Item2 == "recent" ? "Action" : (pair.Item2 == "summary" ? "Protection" : (pair.Item2 == "quarantines" ? "Address" : "Identity"))
                };
                grid.ColumnHeaderMouseClick += delegate(object sender, DataGridViewCellMouseEventArgs e)
                {
                    if (e.Button != MouseButtons.Left || e.ColumnIndex < 0)
                    {
                        return;
                    }
                    SecurityGridPreference state = layouts[grid];
                    string name = grid.Columns[e.ColumnIndex].Name;
                    // Clicking the current sort column flips direction; a new column starts
                    // ascending, except LastUtc, which starts descending so the newest records
                    // come first.
                    state.Descending = state.SortColumn == name ? !state.Descending : name == "LastUtc";
                    state.SortColumn = name;
                    // Forces a rebind because the rows are the same and only their order changed,
                    // which BindIfChanged would otherwise skip.
                    RenderSnapshot(true);
                    if (grid.Rows.Count > 0)
                    {
                        // Jumps to the top so the first rows of the new order are visible.
                        grid.FirstDisplayedScrollingRowIndex = 0;
                    }
                };
                grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
                {
                    if (e.RowIndex >= 0)
                    {
                        ShowDetails();
                    }
                };
                AttachRowMenu(grid);
                grid.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    // Replaces the grid's built-in copy with RowText for the current row;
                    // SuppressKeyPress stops the default header-plus-cells copy from also running.
                    if (e.Control && e.KeyCode == Keys.C && grid.CurrentRow != null)
                    {
                        CopyText(SecurityMonitorView.RowText(grid.CurrentRow.DataBoundItem));
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                    }
                };
                grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e)
                {
                    // Only the Evidence column is shortened, and only on screen; copy and details
                    // still read the full bound value.
                    if (grid.Columns[e.ColumnIndex].Name != "Evidence" || e.Value == null)
                    {
                        return;
                    }
                    string text = Convert.ToString(e.Value);
                    // Text over 80 characters is cut to 77 plus an ellipsis, so a 120-character
                    // value shows as 78 characters.
                    e.Value = text.Length > 80 ? text.Substring(0, 77) + "…" : text;
                    e.FormattingApplied = true;
                };
            }
            // Tab order must match ActiveGrid: index 0 summary, 1 recent, 2 cooldowns, 3
            // quarantines.
            AddTab(tabs, "Decision totals", summary);
            AddTab(tabs, "Recent identities", recent);
            AddTab(tabs, "Cooldowns / models", cooldowns);
            AddTab(tabs, "IP quarantine", quarantines);
            cooldowns.Tag = "Sysop manual holds keep their original expiry across restarts and clear separately. Observe cooldowns are modeled; they do not reject requests. ProposedRetrySeconds is the reconnect model.";
            // Requires the cooldown row type to have a ProposedRetrySeconds property; otherwise
            // the indexer returns no column and this line throws.
            cooldowns.Columns["ProposedRetrySeconds"].ToolTipText = "Modeled reconnect deadline. Observe does not extend the actual login cooldown.";
            foreach (DataGridView grid in new[] { summary, recent, cooldowns, quarantines })
            {
                Label empty = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8), Visible = false };
                // The grid's parent is the tab page created by AddTab, so this loop must run after
                // the tabs are added.
                grid.Parent.Controls.Add(empty);
                emptyStates.Add(grid, empty);
            }
            // Opens on the recent tab; the tab-change handler is attached further down, so this
            // does not trigger a render before any snapshot exists.
            tabs.SelectedIndex = 1;
            // Right-to-left flow places the first button added, Close, at the far right.
            FlowLayoutPanel bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                MinimumSize = new Size(0, 38),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
            close.Click += (a, b) => Close();
            Button copy = new Button { Text = "Copy report", AutoSize = true };
            copy.Click += delegate
            {
                // Uses the last fetched snapshot, or fetches one if none has arrived yet; the
                // report covers all recent rows, not the filtered view.
                try { Clipboard.SetText(Report(snapshot ?? ArCluster.Instance.GetSecuritySnapshot())); }
                catch (ExternalException) { MessageBox.Show(this, "Clipboard is busy; try again.", Text); }
            };
            Button pause = new Button { Text = "Pause updates", AutoSize = true };
            // Resuming fetches fresh data at once; pausing re-renders only so the caption shows
            // the paused marker.
            pause.Click += delegate { paused = !paused; pause.Text = paused ? "Resume updates" : "Pause updates"; if (!paused) { RefreshSnapshot(); } else { RenderSnapshot(); } };
            Button details = new Button { Text = "Details", AutoSize = true };
            details.Click += (a, b) => ShowDetails();
            Button columns = new Button { Text = "Columns…", AutoSize = true };
            columns.Click += (a, b) => ShowColumns(columns);
            Button reset = new Button { Text = "Reset layout", AutoSize = true };
            reset.Click += delegate
            {
                DataGridView grid = ActiveGrid;
                SecurityGridPreference state = layouts[grid];
                // Clearing the saved columns restores default widths, order and visibility on the
                // next bind.
                state.Columns.Clear();
                state.SortColumn = grid == recent ? "Action" : (grid == summary ? "Protection" : (grid == quarantines ? "Address" : "Identity"));
                state.Descending = false;
                // Dropping the data source forces BindIfChanged to rebind and stops Bind from
                // capturing the current layout back over the cleared preferences.
                grid.DataSource = null;
                RenderSnapshot();
            };
            Button lookup = new Button { Text = "HamMELMELIO lookup…", AutoSize = true };
            lookup.Click += (a, b) => PromptHamMelmelio();
            Button checkIp = new Button { Text = "Check IP address…", AutoSize = true };
            checkIp.Click += (a, b) => CheckIpAddress();
            bottom.Controls.AddRange(new Control[] { close, copy, details, pause, columns, reset, lookup, checkIp });
            Controls.Add(tabs);
            Controls.Add(caption);
            Controls.Add(bottom);
            FlowLayoutPanel filters = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(4)
            };
            filter.Items.AddRange(SecurityMonitorView.Filters);
            filter.SelectedItem = grids.Filter;
            actionFilter.Items.AddRange(SecurityMonitorView.Actions);
            actionFilter.SelectedItem = grids.Action;
            protectionFilter.Items.Add("All protections");
            // Until the first snapshot supplies real protection choices, the saved protection is
            // offered alone so it can be preselected.
            if (grids.Protection.Length > 0)
            {
                protectionFilter.Items.Add(grids.Protection);
            }
            // Selects the saved protection when one was added, otherwise "All protections".
            protectionFilter.SelectedIndex = protectionFilter.Items.Count - 1;
            hideSenders.Checked = grids.HideObservedSenders;
            filters.Controls.AddRange(new Control[] {
                new Label { Text = "Scope", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, filter,
                new Label { Text = "Action", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, actionFilter,
                new Label { Text = "Protection", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, protectionFilter,
                hideSenders
            });
            Controls.Add(filters);
            // Dock layout runs from the highest child index down, so moving tabs to index 0 makes
            // it fill whatever the bottom bar, caption and filter bar leave, with filters docked
            // just below the caption.
            Controls.SetChildIndex(tabs, 0);
            Controls.SetChildIndex(filters, 1);
            // Handlers are attached after the restored selections, so restoring them does not
            // render.
            filter.SelectedIndexChanged += RecentFilterChanged;
            actionFilter.SelectedIndexChanged += RecentFilterChanged;
            protectionFilter.SelectedIndexChanged += RecentFilterChanged;
            hideSenders.CheckedChanged += RecentFilterChanged;
            tabs.SelectedIndexChanged += delegate
            {
                // The filter bar only affects the recent grid, so it is hidden on the other tabs.
                filters.Visible = ActiveGrid == recent;
                RenderSnapshot();
            };
            CancelButton = close;
            DesktopTypography.Apply(this);
            refresh.Tick += delegate {
                // Skips the refresh while paused, hidden, minimized, while any mouse button is
                // held or while a dropdown or menu is open, since rebinding would disturb a drag,
                // resize or open selection.
                if (!paused && Visible && WindowState != FormWindowState.Minimized && MouseButtons == MouseButtons.None && !filter.DroppedDown && !actionFilter.DroppedDown && !protectionFilter.DroppedDown && !IsColumnMenuVisible())
                { if (!rowMenus.Any(menu => menu.Visible)) RefreshSnapshot(); }
            };
            // Placement is restored and the first snapshot loaded only once the window is shown;
            // the timer starts after that first load.
            Shown += delegate { SetupWindowPreference.Restore(this, PreferencePath, true); RefreshSnapshot(); refresh.Start(); };
            FormClosing += delegate { SetupWindowPreference.Save(this, PreferencePath); SaveGrids(); };
            FormClosed += delegate { refresh.Stop(); };
            // The timer and the context menus are not child controls, so they are disposed here
            // with the form.
            Disposed += delegate
            {
                refresh.Dispose();
                if (columnMenu != null) { columnMenu.Dispose(); }
                foreach (ContextMenuStrip menu in rowMenus) { menu.Dispose(); }
            };
        }

        private static void AddTab(TabControl tabs, string title, Control content)
        {
            TabPage page = new TabPage(title);
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Takes a new snapshot from the cluster and renders it; all periodic and action-driven
        /// updates go through this.
        /// </summary>
        private void RefreshSnapshot()
        {
            snapshot = ArCluster.Instance.GetSecuritySnapshot();
            RenderSnapshot();
        }

        private string SelectedProtection
        {
            // Index 0 is the "All protections" entry, which maps to the empty string used as "no
            // protection filter".
            get { return protectionFilter.SelectedIndex > 0 ? Convert.ToString(protectionFilter.SelectedItem) : ""; }
        }

        private void RecentFilterChanged(object sender, EventArgs e)
        {
            // Renders only when the recent tab is active, because the filters apply to no other
            // grid.
            if (!updatingProtectionChoices && ActiveGrid == recent)
            {
                RenderSnapshot();
            }
        }

        /// <summary>
        /// Rebuilds the protection dropdown from the choices computed for the snapshot, keeping the
        /// current selection where it still appears.
        /// </summary>
        private void UpdateProtectionChoices(SecuritySnapshot data)
        {
            string selected = SelectedProtection;
            string[] choices = SecurityMonitorView.ProtectionChoices(data, selected);
            // Skips the rebuild when the items after "All protections" already equal the choices,
            // so an open or focused dropdown is not reset on every refresh.
            if (protectionFilter.Items.Cast<string>().Skip(1).SequenceEqual(choices))
            {
                return;
            }
            updatingProtectionChoices = true;
            protectionFilter.BeginUpdate();
            try
            {
                protectionFilter.Items.Clear();
                protectionFilter.Items.Add("All protections");
                protectionFilter.Items.AddRange(choices);
                // A selection not found in the new choices gives IndexOf -1 plus 1, which is 0,
                // "All protections"; with choices A and B and B selected, the index is 2.
                protectionFilter.SelectedIndex = selected.Length == 0 ? 0 : Array.IndexOf(choices, selected) + 1;
            }
            finally
            {
                protectionFilter.EndUpdate();
                updatingProtectionChoices = false;
            }
        }

        /// <summary>
        /// Binds only the active tab's grid from the current snapshot and rebuilds the caption; the
        /// other grids are bound when their tab is selected. force rebinds even if the rows are
        /// unchanged.
        /// </summary>
        private void RenderSnapshot(bool force = false)
        {
            if (snapshot == null)
            {
                return;
            }
            // Works on a local reference so every part of this render reads the same snapshot.
            SecuritySnapshot data = snapshot;
            DataGridView active = ActiveGrid;
            string retained = data.Recent.Length + " retained (up to 200 sender observations and 200 other entries)";
            if (active == recent)
            {
                UpdateProtectionChoices(data);
                SecurityEventRow[] rows = SecurityMonitorView.Filter(data.Recent, Convert.ToString(filter.SelectedItem), hideSenders.Checked, Convert.ToString(actionFilter.SelectedItem), SelectedProtection);
                // With 50 retained and 30 passing the filters this reads "30 shown / 20 hidden of
                // 50 retained (...)".
                retained = rows.Length + " shown / " + (data.Recent.Length - rows.Length) + " hidden of " + retained;
                BindIfChanged(recent, rows, SecurityMonitorView.SameRow, force);
                // The message distinguishes an empty history from rows hidden by the filters.
                SetEmptyState(recent, rows.Length == 0, data.Recent.Length == 0 ? "No security warnings or enforced actions recorded since restart. Successful checks are not listed." : "No records match the selected filters.");
            }
            else if (active == summary)
            {
                BindIfChanged(summary, data.Summary, SecurityMonitorView.SameRow, force);
                SetEmptyState(summary, data.Summary.Length == 0, "No security warnings or enforced actions recorded since restart. Successful checks are not listed.");
            }
            else if (active == cooldowns)
            {
                BindIfChanged(cooldowns, data.Cooldowns, SecurityMonitorView.SameRow, force);
                SetEmptyState(cooldowns, data.Cooldowns.Length == 0, "No active cooldowns or modeled cooldowns.");
            }
            else
            {
                BindIfChanged(quarantines, data.Quarantines, SecurityMonitorView.SameRow, force);
                SetEmptyState(quarantines, data.Quarantines.Length == 0, "No active IP quarantines or models. Off clears state; otherwise fixed expiry or Clear releases quarantine.");
            }
            // Rebuilt on each render so the counts and the paused marker follow the latest
            // snapshot.
            caption.Text = "Decisions since " + data.StartedUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") + ". Counts include warnings suppressed in the log.\r\n" +
                "Observe permits the operation; Enforce blocks it or applies reconnect escalation. A spot can trigger several protections; totals are not unique spots.\r\n" +
                (paused ? "PAUSED. " : "") +
                "Recent: " + retained + ". Cooldowns: " + data.ActiveCooldownCount + " (first 200 shown); local sessions: " + data.TrackedSessions + ". IP quarantines/models: " + data.Quarantines.Length + ". Observe permits connections. Quarantine retries never move expiry. Unexpired protections reload after restart; decision totals start fresh.";
        }

        /// <summary>
        /// Rebinds grid to rows unless, with force off, it is already bound and SameRows finds the
        /// stored previous rows matching the new ones under sameRow. Skipping keeps selection,
        /// scroll and any column resize untouched.
        /// </summary>
        private void BindIfChanged<T>(DataGridView grid, T[] rows, Func<T, T, bool> sameRow, bool force)
        {
            Array previous;
            // The cast holds because each grid only ever stores arrays of its own row type in
            // boundRows.
            if (!force && grid.DataSource != null && boundRows.TryGetValue(grid, out previous) && SecurityMonitorView.SameRows((T[])previous, rows, sameRow))
            {
                return;
            }
            Bind(grid, rows);
            // Stores the unsorted input, so the next comparison is between snapshot arrays rather
            // than sorted views.
            boundRows[grid] = rows;
        }

        private void SetEmptyState(DataGridView grid, bool empty, string text)
        {
            emptyStates[grid].Text = text;
            emptyStates[grid].Visible = empty;
        }

        /// <summary>
        /// Replaces the grid's rows with a sorted copy of rows and reapplies the saved layout, then
        /// restores the selected row, the top visible row and the horizontal scroll by row key
        /// rather than by index. The current layout is captured into the preference first, so a
        /// user's resizing or reordering survives the rebind.
        /// </summary>
        private void Bind(DataGridView grid, Array rows)
        {
            int scroll = grid.FirstDisplayedScrollingRowIndex;
            int horizontal = grid.HorizontalScrollingOffset;
            string selected = SecurityMonitorView.Key(grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem);
            // An out-of-range scroll index, such as -1 on an empty grid, leaves no top row key to
            // restore.
            string top = scroll < 0 || scroll >= grid.Rows.Count ? null : SecurityMonitorView.Key(grid.Rows[scroll].DataBoundItem);
            SecurityGridPreference state = layouts[grid];
            // Only capture from a grid that is currently bound; an unbound grid still has default
            // or reset columns that would overwrite the preference.
            if (grid.DataSource != null && grid.Columns.Count > 0)
            {
                CaptureColumns(grid, state);
            }
            grid.DataSource = SecurityMonitorView.Sort(rows, state.SortColumn, state.Descending);
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // The Caller column's header is relabelled on each bind, overriding the title
                // given when the column was created.
                if (column.Name == "Caller")
                {
                    column.HeaderText = "Callsign";
                    column.ToolTipText = "User callsign for local connection checks, or spotter callsign for spot checks. The Origin and Via columns identify the originating node and receiving peer.";
                }
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                column.Resizable = DataGridViewTriState.True;
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
                SecurityColumnPreference column_preference = state.Columns.FirstOrDefault(c => c.Name == column.Name);
                // Saved widths are stored at 96 DPI; with no saved entry, Evidence gets 160,
                // Reason 240, LastUtc 170 and other columns 120.
                int width = column_preference == null ? (column.Name == "Evidence" ? 160 : (column.Name == "Reason" ? 240 : (column.Name == "LastUtc" ? 170 : 120))) : column_preference.Width;
                // Scales to the window's DPI and clamps to 30 to 4000 pixels; a stored 160 at 144
                // DPI becomes 240.
                column.Width = Math.Max(30, Math.Min(4000, (int)Math.Round(width * ControlDpi.Of(this) / 96d)));
                column.Visible = column_preference == null || column_preference.Visible;
                column.HeaderCell.SortGlyphDirection = column.Name == state.SortColumn ? (state.Descending ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
            }
            // Guarantees at least one visible column, since the row menu and current-cell code
            // pick the first visible column.
            if (!grid.Columns.Cast<DataGridViewColumn>().Any(c => c.Visible) && grid.Columns.Count > 0)
            {
                grid.Columns[0].Visible = true;
            }
            int displayIndex = 0;
            // Columns with a saved order come first by that order; unsaved ones sort last at
            // int.MaxValue and, because the ordering is stable, keep their collection order.
            foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c =>
            {
                SecurityColumnPreference preference = state.Columns.FirstOrDefault(s => s.Name == c.Name);
                return preference == null ? int.MaxValue : preference.Order;
            }).ToArray())
            {
                column.DisplayIndex = displayIndex++;
            }
            // Binding selects the first row by default, so the selection is cleared before the old
            // row is reselected.
            grid.ClearSelection();
            DataGridViewRow current = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => SecurityMonitorView.Key(r.DataBoundItem) == selected);
            DataGridViewColumn first = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).FirstOrDefault();
            if (current != null && first != null)
            {
                // The current cell is placed in the first visible column, because a hidden cell
                // cannot be made current.
                grid.CurrentCell = current.Cells[first.Index];
                current.Selected = true;
            }
            DataGridViewRow oldTop = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => SecurityMonitorView.Key(r.DataBoundItem) == top);
            if (grid.Rows.Count > 0 && scroll >= 0)
            {
                // If the old top row is gone, the old index is clamped; a top index of 12 with
                // only 5 rows left becomes 4.
                grid.FirstDisplayedScrollingRowIndex = oldTop == null ? Math.Min(scroll, grid.Rows.Count - 1) : oldTop.Index;
            }
            grid.HorizontalScrollingOffset = horizontal;
        }

        private DataGridView ActiveGrid
        {
            // Any tab index other than 0, 1 or 2 maps to the quarantine grid.
            get { return tabs.SelectedIndex == 0 ? summary : (tabs.SelectedIndex == 1 ? recent : (tabs.SelectedIndex == 2 ? cooldowns : quarantines)); }
        }

        private void CopyText(string text)
        {
            // Null or empty text leaves the clipboard unchanged.
            if (String.IsNullOrEmpty(text))
            {
                return;
            }
            // The clipboard throws ExternalException when another process holds it; that case
            // shows a message instead.
            try { Clipboard.SetText(text); }
            catch (ExternalException) { MessageBox.Show(this, "Clipboard is busy; try again.", Text); }
        }

        /// <summary>
        /// Attaches a context menu to grid that is rebuilt from the clicked row each time it opens.
        /// </summary>
        private void AttachRowMenu(DataGridView grid)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            rowMenus.Add(menu);
            grid.ContextMenuStrip = menu;
            grid.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                // Right-click first makes the row under the pointer current so the menu acts on
                // it.
                if (e.Button != MouseButtons.Right)
                {
                    return;
                }
                DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
                if (hit.RowIndex < 0)
                {
                    // Right-clicking outside any row clears the current cell, so the Opening
                    // handler then cancels the menu.
                    grid.ClearSelection();
                    grid.CurrentCell = null;
                    return;
                }
                // With no column under the pointer, the first visible column by display order is
                // used; Bind and ShowColumns keep at least one visible, so First finds one.
                int column = hit.ColumnIndex >= 0 ? hit.ColumnIndex : grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).First().Index;
                grid.ClearSelection();
                grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[column];
                grid.Rows[hit.RowIndex].Selected = true;
            };
            menu.Opening += delegate(object sender, CancelEventArgs e)
            {
                // The previous items are disposed and removed so every opening lists entries for
                // the current row.
                foreach (ToolStripItem item in menu.Items.Cast<ToolStripItem>().ToArray()) { item.Dispose(); }
                menu.Items.Clear();
                DataGridViewRow selected = grid.CurrentRow;
                if (selected == null)
                {
                    e.Cancel = true;
                    return;
                }
                // Row values are read into locals now, so the menu's actions use the row as it was
                // when the menu opened, even if the grid is rebound meanwhile.
                object row = selected.DataBoundItem;
                string line = SecurityMonitorView.RowText(row);
                string full = SecurityMonitorView.Details(row);
                string cell = grid.CurrentCell == null ? "" : Convert.ToString(grid.CurrentCell.Value);
                menu.Items.Add("Copy row", null, delegate { CopyText(line); });
                menu.Items.Add("Copy details", null, delegate { CopyText(full); });
                // Copy cell is disabled for an empty or null cell, which CopyText would ignore
                // anyway.
                menu.Items.Add("Copy cell", null, delegate { CopyText(cell); }).Enabled = !String.IsNullOrEmpty(cell);
                menu.Items.Add("View details", null, delegate { ShowDetails(row); });
                string lookupCall = SecurityMonitorView.LookupCall(row);
                // Lookup is disabled when the row yields no callsign.
                menu.Items.Add("HamMELMELIO lookup", null, delegate { ShowHamMelmelio(lookupCall); }).Enabled = lookupCall != null;
                SecurityQuarantineRow quarantine = row as SecurityQuarantineRow;
                if (quarantine != null)
                {
                    string address = quarantine.Address;
                    // Quarantine rows offer a clear that acts on the captured address and then
                    // refreshes the monitor.
                    menu.Items.Add("Clear IP quarantine / model", null, delegate { ArCluster.Instance.ClearIpQuarantine(address); RefreshSnapshot(); });
                }
                string rowCall; string row_ip;
                // BlockTargets provides the row's callsign and its own IP,
                // either of which may be null. The two Add calls get different flags for the two.
                SecurityMonitorView.BlockTargets(row, out rowCall, out row_ip);
                if (row_ip != null)
                {
                    // Rows with an IP also offer the check dialog, prefilled with that address.
                    menu.Items.Add("Check IP address…", null, delegate { CheckIpAddress(row_ip); });
                }
                UserBlockingActions.Add(menu.Items, this, ArCluster.Instance, false, rowCall, null);
                UserBlockingActions.Add(menu.Items, this, ArCluster.Instance, true, row_ip, null);
                var logTerms = SecurityMonitorView.LogTerms(row);
                if (logTerms.Count > 0)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    var logMenu = new ToolStripMenuItem("Open Log Viewer filtered by");
                    foreach (var term in logTerms)
                    {
                        string value = term.Value;
                        // Menu labels are cut to 57 characters plus an ellipsis when a value
                        // exceeds 60; the full value is passed as the log filter. The log window
                        // is owned by the main form if one is open, otherwise by this window.
                        logMenu.DropDownItems.Add(term.Key + ": " + (value.Length > 60 ? value.Substring(0, 57) + "…" : value), null, delegate { LogViewer.ShowWindow(Application.OpenForms.OfType<MainForm>().FirstOrDefault() ?? (IWin32Window)this, "ArcServer.log", true, "Combined", null, ArCluster.Instance.Call, UtilsVersion.LongVersion, value, null); });
                    }
                    menu.Items.Add(logMenu);
                }
            };
        }

        /// <summary>
        /// Opens a modal dialog that checks an address against the cluster's IP rules and offers
        /// actions on the checked address; address prefills the input.
        /// </summary>
        private void CheckIpAddress(string address = null)
        {
            using (Form dialog = new Form
            {
                Text = "Check IP address",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(560, 360)
            })
            {
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                TextBox input = new TextBox { Dock = DockStyle.Top, MaxLength = 64, Text = address ?? "" };
                Button checkButton = new Button { Text = "Check" };
                Button closeButton = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
                TextBox output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
                Button actions = new Button { Text = "IP actions…", AutoSize = true, Enabled = false };
                SecurityIpLookup selected = null;
                // Looks up the typed address and lists each rule's match; the result is kept in
                // selected so the actions button acts on exactly this lookup.
                Action run = delegate
                {
                    SecurityIpLookup result;
                    try { result = ArCluster.Instance.LookupSecurityIp(input.Text); }
                    catch (ArgumentException) { MessageBox.Show(dialog, "Enter a single IPv4 or IPv6 address.", dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk); input.Focus(); return; }
                    List<string> lines = new List<string> {
                        result.Address, result.Denied ? "Current IP rules would deny an incoming Telnet user connection." : "No current IP rule would deny an incoming Telnet user connection.", "",
                        RuleSummary(result.InboundFromLegacyFiles ? "Legacy inbound blocklist" : "Imported inbound blocklist", result.InboundRule, result.InboundMode),
                        RuleSummary("Manual IP block", result.ManualRule, result.ManualRuleMode),
                        RuleSummary("Timed IP hold", result.ManualHold == null ? null : "expires " + result.ManualHold.ExpiresUtc.ToString("u"), result.TemporaryMode),
                        RuleSummary("Automatic IP quarantine", result.QuarantineExpiresUtc.HasValue ? "expires " + result.QuarantineExpiresUtc.Value.ToString("u") : (result.QuarantineEligibleAddress ? null : "not eligible for automatic quarantine"), result.TemporaryMode),
                        "", "Callsign rules, credentials and login rate limits are evaluated separately."
                    };
                    output.Lines = lines.ToArray();
                    selected = result;
                    actions.Enabled = true;
                };
                checkButton.Click += delegate { run(); };
                // Editing the address discards the previous result and disables actions, so they
                // cannot apply to an address other than the one shown.
                input.TextChanged += delegate
                {
                    selected = null;
                    actions.Enabled = false;
                    output.Clear();
                };
                using (ContextMenuStrip actionMenu = new ContextMenuStrip())
                {
                    actions.Click += delegate
                    {
                        if (selected == null)
                        {
                            return;
                        }
                        SecurityIpLookup result = selected;
                        // Empties the menu by disposing its first item until none remain, so each
                        // click lists actions for the current result only.
                        while (actionMenu.Items.Count > 0) { actionMenu.Items[0].Dispose(); }
                        // After a blocking action the callback reruns the check and refreshes the
                        // monitor so both show the new state.
                        UserBlockingActions.Add(actionMenu.Items, dialog, ArCluster.Instance, true, result.Address, delegate { run(); RefreshSnapshot(); });
                        if (result.QuarantineExpiresUtc.HasValue)
                        {
                            actionMenu.Items.Add("Clear automatic quarantine…", null, delegate
                            {
                                UserBlockingActions.Execute(dialog, delegate
                                {
                                    // Looks the address up again before confirming, so the prompt
                                    // and the clear use the current quarantine; if it has already
                                    // gone, nothing is asked.
                                    SecurityIpLookup current = ArCluster.Instance.LookupSecurityIp(result.Address);
                                    if (!current.QuarantineExpiresUtc.HasValue)
                                    {
                                        return;
                                    }
                                    string lookup_details = current.Address + Environment.NewLine + "Automatic quarantine (" + current.TemporaryMode + "), expires " + current.QuarantineExpiresUtc.Value.ToString("u") + "." + Environment.NewLine + "Clear this automatic quarantine and its model? Manual rules and holds remain.";
                                    // No is the default button; a false return from the clear
                                    // means the inspected quarantine no longer matched, which is
                                    // reported.
                                    if (MessageBox.Show(dialog, lookup_details, "Confirm quarantine clear", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes &&
                                        !ArCluster.Instance.ClearInspectedIpQuarantine(current))
                                    {
                                        MessageBox.Show(dialog, "The quarantine changed or expired. Check the updated result.", dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    }
                                }, delegate { run(); RefreshSnapshot(); });
                            });
                        }
                        actionMenu.Show(actions, new Point(0, actions.Height));
                    };
                    panel.Controls.Add(new Label { Text = "&IPv4 or IPv6 address:", AutoSize = true });
                    panel.Controls.Add(input);
                    panel.Controls.Add(output);
                    panel.Controls.Add(EditorButtonBar.Create(checkButton, actions, closeButton));
                    dialog.Controls.Add(panel);
                    dialog.AcceptButton = checkButton;
                    dialog.CancelButton = closeButton;
                    DesktopTypography.Apply(dialog);
                    dialog.Shown += delegate { input.Focus(); input.SelectAll(); };
                    // The action menu sits in a using block around the modal call, so it is
                    // disposed once the dialog closes.
                    dialog.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Formats one rule line, with a null match shown as "no match"; for "Manual IP block", a
        /// null match and mode M this gives "Manual IP block (M) — no match".
        /// </summary>
        private static string RuleSummary(string label, string match, ArcEngine.ArcServerConfig.SecurityMode mode)
        {
            return label + " (" + mode + ") — " + (match ?? "no match");
        }

        /// <summary>
        /// Asks for a callsign, prefilled from the active grid's current row, and opens the lookup
        /// with the normalized callsign.
        /// </summary>
        private void PromptHamMelmelio()
        {
            string call;
            using (Form dialog = new Form
            {
                Text = "HamMELMELIO lookup",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(460, 180)
            })
            {
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                TextBox input = new TextBox
                {
                    Dock = DockStyle.Top,
                    MaxLength = 64,
                    Text = SecurityMonitorView.LookupCall(ActiveGrid.CurrentRow == null ? null : ActiveGrid.CurrentRow.DataBoundItem) ?? ""
                };
                Button lookup = new Button { Text = "Look up", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Label help = new Label { Dock = DockStyle.Fill, Text = "Enter a callsign. An SSID is optional; HamMELMELIO looks up the callsign without the SSID." };
                // The lookup button is enabled only while the text normalizes as a Telnet user
                // callsign; it runs once now so a prefilled value sets the initial state.
                Action validate = delegate
                {
                    string normalized;
                    lookup.Enabled = UtilsCallsign.TryNormalizeTelnetUserCall(input.Text, out normalized);
                };
                input.TextChanged += delegate { validate(); };
                validate();
                panel.Controls.Add(new Label { Text = "&Callsign:", AutoSize = true }, 0, 0);
                panel.Controls.Add(input, 0, 1);
                panel.Controls.Add(help, 0, 2);
                panel.Controls.Add(EditorButtonBar.Create(lookup, cancel), 0, 3);
                dialog.Controls.Add(panel);
                dialog.AcceptButton = lookup;
                dialog.CancelButton = cancel;
                DesktopTypography.Apply(dialog);
                dialog.Shown += delegate
                {
                    input.Focus();
                    input.SelectAll();
                };
                // Normalizes again after OK to obtain the normalized callsign; cancelling or
                // invalid text opens nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK ||
                    !UtilsCallsign.TryNormalizeTelnetUserCall(input.Text, out call))
                {
                    return;
                }
            }
            // The lookup opens after the prompt dialog has been disposed.
            ShowHamMelmelio(call);
        }

        private void ShowHamMelmelio(string call)
        {
            SessionHistoryActions.ShowHamMelmelio(this, ArCluster.Instance, call);
        }

        private bool IsColumnMenuVisible()
        {
            return columnMenu != null && columnMenu.Visible;
        }

        /// <summary>
        /// Shows a fresh menu of the active grid's columns in display order, disposing the previous
        /// one; clicking an entry toggles that column.
        /// </summary>
        private void ShowColumns(Control anchor)
        {
            if (columnMenu != null) { columnMenu.Dispose(); }
            columnMenu = new ContextMenuStrip();
            DataGridView grid = ActiveGrid;
            foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
            {
                ToolStripMenuItem item = new ToolStripMenuItem(column.HeaderText) { Checked = column.Visible, CheckOnClick = false };
                item.Click += delegate
                {
                    // Hiding the last visible column is refused, so the grid always keeps one.
                    if (column.Visible && grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible) == 1)
                    {
                        return;
                    }
                    // Visibility is changed on the grid directly and reaches the preference when
                    // Bind or SaveGrids next captures columns.
                    column.Visible = !column.Visible;
                    item.Checked = column.Visible;
                };
                columnMenu.Items.Add(item);
            }
            columnMenu.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// Shows details for the active grid's current row; nothing happens when no row is current.
        /// </summary>
        private void ShowDetails()
        {
            DataGridViewRow row = ActiveGrid.CurrentRow;
            if (row == null)
            {
                return;
            }
            ShowDetails(row.DataBoundItem);
        }

        private void ShowDetails(object row)
        {
            string text = SecurityMonitorView.Details(row);
            using (Form dialog = new Form { Text = "Security record details", Size = new Size(720, 560), MinimumSize = new Size(400, 300), StartPosition = FormStartPosition.CenterParent })
            {
                TextBox box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text };
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft };
                Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
                Button copy = new Button { Text = "Copy details", AutoSize = true };
                copy.Click += delegate { try { Clipboard.SetText(text); } catch (ExternalException) { MessageBox.Show(dialog, "Clipboard is busy; try again.", dialog.Text); } };
                bottom.Controls.AddRange(new Control[] { close, copy });
                dialog.Controls.Add(box);
                dialog.Controls.Add(bottom);
                dialog.CancelButton = close;
                DesktopTypography.Apply(dialog);
                // The details dialog keeps its own placement file; a monitor path ending
                // ".security-monitor.xml" gives ".security-monitor.details.xml".
                string path = Path.ChangeExtension(PreferencePath, ".details.xml");
                dialog.Shown += delegate { SetupWindowPreference.Restore(dialog, path, true); };
                dialog.FormClosing += delegate { SetupWindowPreference.Save(dialog, path); };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Replaces the stored column list with the grid's current columns, widths converted back
        /// to 96 DPI with a minimum of 30; 240 pixels at 144 DPI stores 160.
        /// </summary>
        private void CaptureColumns(DataGridView grid, SecurityGridPreference state)
        {
            state.Columns = grid.Columns.Cast<DataGridViewColumn>().Select(c => new SecurityColumnPreference
            {
                Name = c.Name,
                Width = Math.Max(30, (int)Math.Round(c.Width * 96d / ControlDpi.Of(this))),
                Order = c.DisplayIndex,
                Visible = c.Visible
            }).ToList();
        }

        /// <summary>
        /// Captures layouts only from grids that have been bound, since a grid whose tab was never
        /// opened still has default columns, then writes filters and all four layouts.
        /// </summary>
        private void SaveGrids()
        {
            foreach (KeyValuePair<DataGridView, SecurityGridPreference> pair in layouts)
            {
                if (boundRows.ContainsKey(pair.Key) && pair.Key.Columns.Count > 0)
                {
                    CaptureColumns(pair.Key, pair.Value);
                }
            }
            try
            {
                SecurityMonitorView.Save(GridPreferencePath, new SecurityMonitorPreference
                {
                    Filter = Convert.ToString(filter.SelectedItem),
                    Action = Convert.ToString(actionFilter.SelectedItem),
                    Protection = SelectedProtection,
                    HideObservedSenders = hideSenders.Checked,
                    Grids = layouts.Values.ToList()
                });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                LogManager.GetLogger(typeof(SecurityMonitorWindow)).Warn("Could not save Security Monitor grid preferences.", ex);
            }
        }

        /// <summary>
        /// Builds a plain-text report with one tab-separated line per record in each snapshot
        /// section, timestamps in round-trip "o" format and lines joined with CRLF.
        /// </summary>
        internal static string Report(SecuritySnapshot data)
        {
            List<string> lines = new List<string>();
            lines.Add("Security decisions since " + data.StartedUtc.ToString("o"));
            lines.Add("Counters are decisions, not unique spots. Observe allows; Enforce blocks/applies. Decision totals reset on restart; unexpired protections reload.");
            lines.Add("Protection\tReason\tObserved\tEnforced\tLast UTC");
            lines.AddRange(data.Summary.Select(x => x.Protection + "\t" + x.Reason + "\t" + x.Observed + "\t" + x.Enforced + "\t" + x.LastUtc.ToString("o")));
            lines.Add("Recent: UTC\tProtection\tReason\tAction\tCallsign\tOrigin\tVia\tIP\tProvenance\tIdentity\tRetry seconds\tDecisions\tEvidence");
            lines.AddRange(data.Recent.Select(x => String.Join("\t", x.LastUtc.ToString("o"), x.Protection, x.Reason, x.Action, x.Caller, x.Origin, x.Via, x.Ip, x.Provenance, x.Identity, x.RetrySeconds, x.Decisions, x.Evidence)));
            lines.Add("Cooldowns: identity\tmode\tescalation mode\tretry seconds\tproposed retry seconds (Observe is modeled)");
            lines.AddRange(data.Cooldowns.Select(x => x.Identity + "\t" + x.Mode + "\t" + x.EscalationMode + "\t" + x.RetrySeconds + "\t" + x.ProposedRetrySeconds));
            lines.Add("IP quarantine: address\tmode\texpires UTC\tretry seconds\tcooldown episodes\trejected logins\tdenied connections");
            lines.AddRange(data.Quarantines.Select(x => String.Join("\t", x.Address, x.Mode, x.ExpiresUtc.ToString("o"), x.RetrySeconds, x.CooldownEpisodes, x.RejectedLogins, x.DeniedConnections)));
            return String.Join("\r\n", lines);
        }
    }
}

/*
 * Builds the caption text for cluster connections and a callsign context menu, and sorts and
 * refreshes a data-bound connection grid. ConnectionTooltips turns connection types, software
 * names and connect times into multi-line captions. ShowCallMenu gives each owning control one
 * cached CallMenu and points it at a new callsign each time it opens. The menu's actions look the
 * connection up by id again when clicked, so they act on its state at that moment.
 * ConnectionGridController keeps the last item list and sorts a copy by the chosen column. It then
 * rebinds the grid and restores the top row, current cell and horizontal offset by key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ArcEngine;
using ArcEngine.ArcObjs;
using ArcInterfaces.Io;
using ArcInterfaces.Ui;
using ArcShared.ArcIo.Tcp;
using ArcShared.ArcUtils;
using ArcShared.Logging;
using log4net;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// Connection descriptions and the reusable per-control callsign action menu.
    /// </summary>
    internal static class ConnectionTooltips
    {
        /// <summary>
        /// There is one menu per owning control. Show overwrites the arc, id, call, details and
        /// inactive fields each time, so every click handler reads whatever the latest Show stored.
        /// </summary>
        sealed class CallMenu
        {
            static readonly ILog log = LogManager.GetLogger(typeof(CallMenu));
            readonly Control owner;
            readonly ContextMenuStrip menu = new ContextMenuStrip();
            /// <summary>
            /// These items are kept so Show can change their text, visibility and enabled state;
            /// the remaining items never change.
            /// </summary>
            readonly ToolStripItem configuration, connection, disconnect;
            ArCluster arc;
            Guid id;
            string call, details;
            /// <summary>
            /// Configured endpoint for a row with no live connection; when set it takes priority
            /// over the live connection's own IoCfg.
            /// </summary>
            ClientIoCfg inactive;
            internal CallMenu(Control owner)
            {
                this.owner = owner;
                // The order of these calls fixes the item indexes: configuration is 0, connection
                // 1, disconnect 2 and the first separator 3, which Show hides by index.
                configuration = Add("Configuration", Configure);
                connection = Add("Connection details...", ShowConnection);
                disconnect = Add("Disconnect this connection...", Disconnect);
                menu.Items.Add(new ToolStripSeparator());
                Add("QRZ Lookup", () => Lookup("http://www.qrz.com/db/"));
                Add("MELMELIO Lookup", () => Lookup("http://www.melmelio.com/callsign.php?cs="));
                Add("HamMELMELIO Lookup", () => Lookup("http://www.hamqth.com/"));
                menu.Items.Add(new ToolStripSeparator());
                Add("View log for this callsign", () => LogViewer.ShowWindow(owner.FindForm(), "ArcServer.log", true, "Combined", () => MainForm.CaptureLogStatus(arc), arc.Call, UtilsVersion.LongVersion, call, null));
                Add("Copy callsign", () => Clipboard.SetText(call));
                // The menu is not a child of the owner, so its disposal is tied to the owner's
                // Disposed event.
                owner.Disposed += (a, b) => menu.Dispose();
            }
            /// <summary>
            /// Wraps every action so an exception is logged and shown in a message box instead of
            /// escaping the click handler; the label is captured for that message.
            /// </summary>
            ToolStripItem Add(string label, Action action)
            {
                return menu.Items.Add(label, null, (sender, args) =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        log.Error($"Connection menu action {label} failed for {call} ({id})", e);
                        MessageBox.Show(owner.FindForm(), $"Could not complete {label} for {call}: {e.Message}", "Connection action", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });
            }
            /// <summary>
            /// Reported users see only the details item plus lookup, log and copy, and the details
            /// caption changes. Configuration is enabled by a live connection or an inactive
            /// config, and details by a live connection or non-blank captured text. Example: an
            /// empty id with inactive set gives an enabled Configuration and a hidden Disconnect.
            /// </summary>
            internal void Show(ArCluster arc, Guid id, string call, string details, ClientIoCfg inactive, bool reportedUser)
            {
                this.arc = arc; this.id = id; this.call = call; this.details = details; this.inactive = inactive;
                ArcConnect connect = id == Guid.Empty ? null : arc.GetArcBaseById(id);
                // Configure repeats this lookup because the connection may be gone by the time an
                // item is clicked.
                ClientIoCfg endpoint = inactive ?? (connect?.Io == null ? null : connect.Io.IoCfg as ClientIoCfg);
                configuration.Text = ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(endpoint)
                    ? "Configure RBN Feeds..."
                    : "Configuration";
                configuration.Visible = !reportedUser;
                connection.Visible = true;
                // Index 3 is the separator after Disconnect, hidden along with the items above it
                // for reported users.
                menu.Items[3].Visible = !reportedUser;
                connection.Text = reportedUser ? "Reported user details..." : "Connection details...";
                configuration.Enabled = connect != null || inactive != null;
                connection.Enabled = connect != null || !string.IsNullOrWhiteSpace(details);
                // Disconnect is offered only for live TCP links, whether client-side or accepted
                // server-side.
                disconnect.Visible = !reportedUser && connect != null && (connect.Io is TcpClient || connect.Io is TcpServerClient);
                menu.Show(owner, owner.PointToClient(Cursor.Position));
            }
            /// <summary>
            /// Checks again by id at click time. An empty id counts as disconnected, and the user
            /// is told before false is returned.
            /// </summary>
            bool StillConnected()
            {
                if (id != Guid.Empty && arc.GetArcBaseById(id) != null)
                    return true;
                MessageBox.Show(owner.FindForm(), $"{call} is no longer connected.", "Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            /// <summary>
            /// Chooses one of three editors. A feed endpoint opens the RBN feeds window. An
            /// inactive config opens the client connection editor and is saved back only on OK.
            /// Otherwise a still-live id opens the per-connection configuration.
            /// </summary>
            void Configure()
            {
                ArcConnect connect = id == Guid.Empty ? null : arc.GetArcBaseById(id);
                ClientIoCfg endpoint = inactive ?? (connect?.Io == null ? null : connect.Io.IoCfg as ClientIoCfg);
                if (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(endpoint))
                {
                    using (RbnFeedsWindow editor = new RbnFeedsWindow(arc))
                    {
                        // Keeps the dialog on screen through the first open MainForm, if there is
                        // one.
                        editor.Shown += (o, e) => Application.OpenForms.OfType<MainForm>().FirstOrDefault()?.KeepOnScreen(editor);
                        editor.ShowDialog(owner.FindForm());
                    }
                }
                else if (inactive != null)
                {
                    using (ClientConnectCfgEditor editor = new ClientConnectCfgEditor(arc)) { editor.ClientCfg = inactive; editor.Text = "Edit Client Connection"; if (editor.ShowDialog(owner.FindForm()) == DialogResult.OK) arc.UpdateClientConnect(editor.ClientCfg); }
                }
                else if (StillConnected())
                {
                    using (MyConnectsConfiguration configure = new MyConnectsConfiguration(arc, id)) configure.ShowDialog(owner.FindForm());
                }
            }
            /// <summary>
            /// A live id opens the I/O monitor. Otherwise the text captured at Show is displayed,
            /// with a notice in front when an id was given but is now gone. Rows that never had an
            /// id show the text as it is.
            /// </summary>
            void ShowConnection()
            {
                if (id != Guid.Empty && arc.GetArcBaseById(id) != null) { using (MyConnectsIo monitor = new MyConnectsIo(arc, id)) monitor.ShowDialog(owner.FindForm()); }
                else { string text = details ?? "";
                    if (id != Guid.Empty) text = call + " is no longer connected. Details captured when the menu opened:\r\n\r\n" + text;
                    MessageBox.Show(owner.FindForm(), text, call, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
            void Disconnect()
            {
                // Liveness is checked before asking; the id is passed to DisconnectById only when
                // the user answers Yes.
                if (!StillConnected()) return;
                if (MessageBox.Show(owner.FindForm(), $"Disconnect {call} now? Configured outgoing links may reconnect.", "Disconnect connection", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    arc.DisconnectById(id);
            }
            /// <summary>
            /// Removes the SSID from the call with GetNoSsidCall, URL-escapes it and appends it to
            /// the prefix. The result opens through the shell, so the system's default handler
            /// takes it.
            /// </summary>
            void Lookup(string prefix)
            {
                Process.Start(new ProcessStartInfo(prefix + Uri.EscapeDataString(UtilsCallsign.GetNoSsidCall(call))) { UseShellExecute = true });
            }
        }

        // Group label for the Spot Feeds section: IRC/CQDX links, RBN feeds, or other spot sources.
        internal static string SpotFeedGroup(ArcInterfaces.Io.ClientIoCfg cfg)
        {
            // The Mirc check runs first, so it wins if IsFeed would also accept the config; a null
            // config falls through to IsFeed.
            if (cfg != null && cfg.Type == ClientIoType.Mirc) return "IRC / CQDX";
            if (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(cfg)) return "RBN Feeds";
            return "Other Spot Feeds";
        }

        /// <summary>
        /// Matches the exact strings SpotFeedGroup returns; any other group, including null, gets
        /// the generic text.
        /// </summary>
        internal static string SpotFeedGroupHelp(string group)
        {
            if (group == "IRC / CQDX") return "Outgoing IRC/CQDX spot-source connection. Accepted spots stay local; this is not an RBN feed or cluster-peer link.";
            if (group == "RBN Feeds") return "Read-only Reverse Beacon Network feeds. Skimmer spots are delivered only to local users.";
            return "Other receive-only spot sources; these identifiers are not user callsigns.";
        }

        /// <summary>
        /// Weak keys let an unreferenced control and its CallMenu be collected without being
        /// removed explicitly.
        /// </summary>
        static readonly ConditionalWeakTable<Control, CallMenu> menus = new ConditionalWeakTable<Control, CallMenu>();

        /// <summary>
        /// One caption per UiConnectType plus the relationship.
        /// </summary>
        internal static string TreeDescription(UiConnectType type, bool pc9x)
        {
            // pc9x changes the wording for ARC6 and PCxx peers but not for ARC4; types without a
            // case fall back to plain "Connection".
            switch (type)
            {
                case UiConnectType.Arc6NodeIn: return pc9x ? "Incoming PC9X peer" : "Incoming ARX peer";
                case UiConnectType.Arc6NodeOut: return pc9x ? "Outgoing PC9X peer" : "Outgoing ARX peer";
                case UiConnectType.Arc4NodeIn: return "Incoming ARC4 peer";
                case UiConnectType.Arc4NodeOut: return "Outgoing ARC4 peer";
                case UiConnectType.PcxxNodeIn: return pc9x ? "Incoming PC9X peer" : "Incoming PCxx peer";
                case UiConnectType.PcxxNodeOut: return pc9x ? "Outgoing PC9X peer" : "Outgoing PCxx peer";
                case UiConnectType.Arc6ClientIn: return "Incoming ARC6 client";
                case UiConnectType.TelnetIn: return "Incoming Telnet user";
                case UiConnectType.AgwBpqIn: return "Incoming AGW/BPQ RF connection";
                case UiConnectType.SpotSuckerOut: return "Incoming spot feed (outbound connection)";
                default: return "Connection";
            }
        }

        /// <summary>
        /// The software and time lines are added only when present, and DateTime.MinValue means the
        /// time is unknown. connectedUtc is treated as UTC: it is subtracted from UtcNow and
        /// converted with ToLocalTime.
        /// </summary>
        internal static string Live(string description, string software, DateTime connectedUtc)
        {
            string text = description;
            if (!string.IsNullOrEmpty(software)) text += "\r\nPeer software: " + software;
            if (connectedUtc != DateTime.MinValue)
            {
                TimeSpan age = DateTime.UtcNow - connectedUtc;
                // A start time later than now is clamped to zero rather than shown as a negative
                // duration.
                if (age < TimeSpan.Zero) age = TimeSpan.Zero;
                // Days are shown separately because the hh format only covers hours within a day.
                // Example: 1 day 2 h 3 min 4 s gives "1d 02:03:04", and 45 s gives "00:00:45".
                string duration = age.Days > 0 ? age.Days + "d " + age.ToString(@"hh\:mm\:ss") : age.ToString(@"hh\:mm\:ss");
                text += $"\r\nConnected {connectedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} local\r\nDuration {duration}";
            }
            return text;
        }

        internal static string Configured(string description, string software)
        {
            // Adds the same software line as Live but no time lines, for endpoints that are
            // configured rather than connected.
            return description + (string.IsNullOrEmpty(software) ? "" : "\r\nPeer software: " + software);
        }

        /// <summary>
        /// Describes a configured endpoint with the same ARX/PC9X/PCxx wording as the live connections tree.
        /// </summary>
        internal static string GridDescription(string type, bool inbound, bool pc9x)
        {
            // Matching is a case-insensitive substring test in the order PCxx, ARX, ARC4, so a
            // type containing two of them takes the first. Example: "ArxOut" with inbound false
            // and pc9x false gives "Outgoing ARX peer". An unmatched type is echoed after the
            // direction.
            if (type.IndexOf("Pcxx", StringComparison.OrdinalIgnoreCase) >= 0) return (inbound ? "Incoming " : "Outgoing ") + (pc9x ? "PC9X peer" : "PCxx peer");
            if (type.IndexOf("Arx", StringComparison.OrdinalIgnoreCase) >= 0) return (inbound ? "Incoming " : "Outgoing ") + (pc9x ? "PC9X peer" : "ARX peer");
            if (type.IndexOf("Arc4", StringComparison.OrdinalIgnoreCase) >= 0) return (inbound ? "Incoming " : "Outgoing ") + "ARC4 peer";
            return (inbound ? "Incoming " : "Outgoing ") + type;
        }

        /// <summary>Show one reusable callsign menu for an already-live connection endpoint.</summary>
        internal static void ShowCallMenu(Control owner, ArcEngine.ArCluster arc, Guid id, string call, string details, ArcInterfaces.Io.ClientIoCfg inactive = null, bool reportedUser = false)
        {
            // Blank calls open nothing. The call is trimmed before it is stored and used in
            // lookups and messages.
            if (string.IsNullOrWhiteSpace(call)) return;
            // GetValue creates the menu the first time a control is used and returns the same one
            // after that.
            CallMenu menu = menus.GetValue(owner, control => new CallMenu(control));
            menu.Show(arc, id, call.Trim(), details, inactive, reportedUser);
        }
    }

    /// <summary>
    /// Refreshes a bound grid with programmatic header sorting and a matching sort glyph.
    /// Every refresh preserves the scroll position and the current cell where possible.
    /// </summary>
    internal sealed class ConnectionGridController<T>
    {
        readonly DataGridView grid;
        readonly System.Windows.Forms.BindingSource source;
        /// <summary>
        /// Stable row identity, compared case-insensitively, used to restore position and to break
        /// sort ties.
        /// </summary>
        readonly Func<T, string> key;
        /// <summary>
        /// Returns the sortable value for an item and a column name.
        /// </summary>
        readonly Func<T, string, object> value;
        readonly Action<System.ComponentModel.BindingList<T>> bound;
        /// <summary>
        /// Unsorted copy of the last items passed to Refresh; a header click sorts it again.
        /// </summary>
        List<T> latest = new List<T>();
        string sortColumn;
        bool descending;
        internal Font BoldFont { get; private set; }
        internal ConnectionGridController(DataGridView grid, System.Windows.Forms.BindingSource source, Func<T, string> key, Func<T, string, object> value, Action<System.ComponentModel.BindingList<T>> bound)
        {
            this.grid = grid; this.source = source; this.key = key; this.value = value; this.bound = bound;
            BoldFont = new Font(grid.Font, FontStyle.Bold);
            // The old bold font is disposed only after the new one is set and a repaint is
            // requested.
            grid.FontChanged += (a, b) => { Font old = BoldFont; BoldFont = new Font(grid.Font, FontStyle.Bold); grid.Invalidate(); old.Dispose(); };
            grid.Disposed += (a, b) => BoldFont.Dispose();
            grid.ColumnHeaderMouseClick += OnHeaderClick;
        }
        void OnHeaderClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0) return;
            DataGridViewColumn column = grid.Columns[e.ColumnIndex];
            if (column.SortMode == DataGridViewColumnSortMode.NotSortable) return;
            // Clicking the current sort column toggles its direction; any other column starts
            // ascending.
            descending = sortColumn == column.Name && !descending;
            sortColumn = column.Name;
            Refresh(latest);
        }
        internal void Refresh(IEnumerable<T> items)
        {
            latest = items.ToList();
            int firstRow = -1, currentColumn = -1;
            int oldOffset = grid.HorizontalScrollingOffset;
            string firstKey = null, currentKey = null;
            // If reading the top row throws, the catch leaves firstRow at -1 and firstKey null.
            try { firstRow = grid.FirstDisplayedScrollingRowIndex; if (firstRow >= 0 && firstRow < grid.Rows.Count) firstKey = KeyAt(firstRow); }
            catch (InvalidOperationException) { }
            if (grid.CurrentCell != null && grid.CurrentCell.RowIndex >= 0)
            {
                currentKey = KeyAt(grid.CurrentCell.RowIndex);
                currentColumn = grid.CurrentCell.ColumnIndex;
            }
            List<T> sorted = new List<T>(latest);
            if (sortColumn != null)
                sorted.Sort((left, right) =>
                {
                    int c = Compare(value(left, sortColumn), value(right, sortColumn));
                    // Equal values fall back to the key so the order repeats from one refresh to
                    // the next. Descending negates the whole result, tie-break included.
                    if (c == 0) c = StringComparer.OrdinalIgnoreCase.Compare(key(left), key(right));
                    return descending ? -c : c;
                });
            System.ComponentModel.BindingList<T> rowsSource = new System.ComponentModel.BindingList<T>(sorted);
            grid.SuspendLayout();
            try
            {
                // bound receives the new list before it becomes the source's data.
                bound(rowsSource);
                source.DataSource = rowsSource;
                int currentRow = IndexOf(rowsSource, currentKey);
                // The current cell is restored only if its row key is still present and its column
                // still exists and is visible.
                if (currentRow >= 0 && currentColumn >= 0 && currentColumn < grid.Columns.Count && grid.Columns[currentColumn].Visible)
                    grid.CurrentCell = grid.Rows[currentRow].Cells[currentColumn];
                int target = IndexOf(rowsSource, firstKey);
                // If the old top row is gone, the grid scrolls to the same index, clamped to the
                // last row. Example: the top was row 40 and the list now has 25 rows, so the
                // target becomes 24.
                if (target < 0 && firstRow >= 0 && rowsSource.Count > 0) target = Math.Min(firstRow, rowsSource.Count - 1);
                if (target >= 0)
                    try { grid.FirstDisplayedScrollingRowIndex = target; }
                    catch (InvalidOperationException) { }
                // An offset wider than the new content is dropped rather than thrown.
                try { grid.HorizontalScrollingOffset = oldOffset; }
                catch (ArgumentOutOfRangeException) { }
                UpdateGlyph();
            }
            finally { grid.ResumeLayout(); }
        }
        string KeyAt(int row)
        {
            T item = ItemAt(grid, row);
            return item == null ? null : key(item);
        }
        /// <summary>
        /// Returns default for an out-of-range row, for a bound item that is not a T, or when
        /// reading the item throws.
        /// </summary>
        internal static T ItemAt(DataGridView grid, int row)
        {
            if (row < 0 || row >= grid.Rows.Count) return default(T);
            try
            {
                object item = grid.Rows[row].DataBoundItem;
                return item is T ? (T)item : default(T);
            }
            catch (IndexOutOfRangeException) { return default(T); } catch (ArgumentOutOfRangeException) { return default(T); }
        }
        /// <summary>
        /// Linear case-insensitive search by key; a null key finds nothing and returns -1.
        /// </summary>
        int IndexOf(IList<T> rows, string wanted)
        {
            if (wanted == null) return -1;
            for (int i = 0; i < rows.Count; i++)
                if (StringComparer.OrdinalIgnoreCase.Equals(key(rows[i]), wanted)) return i;
            return -1;
        }
        /// <summary>
        /// Only Programmatic columns get glyphs: the sort column shows its direction and the rest
        /// are cleared.
        /// </summary>
        void UpdateGlyph()
        {
            foreach (DataGridViewColumn column in grid.Columns)
                if (column.SortMode == DataGridViewColumnSortMode.Programmatic)
                    column.HeaderCell.SortGlyphDirection = column.Name == sortColumn ? (descending ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
        }
        /// <summary>
        /// Reference-equal values, including two nulls, are equal, and otherwise a null sorts
        /// first. Two strings compare case-insensitively and other IComparable values use
        /// CompareTo. Anything else compares by ToString.
        /// </summary>
        static int Compare(object left, object right)
        {
            if (left == right) return 0; if (left == null) return -1; if (right == null) return 1;
            string a = left as string, b = right as string;
            if (a != null && b != null) return StringComparer.OrdinalIgnoreCase.Compare(a, b);
            IComparable c = left as IComparable;
            return c != null ? c.CompareTo(right) : StringComparer.OrdinalIgnoreCase.Compare(left.ToString(), right.ToString());
        }
    }
}

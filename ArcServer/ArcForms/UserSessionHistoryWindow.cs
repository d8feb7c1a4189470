/*
 * Shows local user login history in two stacked grids: a per-callsign summary above and the
 * individual sessions below. RefreshHistory loads the history, applies the IP and callsign filters
 * and stores the result in the records field. It then builds the summary, restores the earlier
 * selection and calls ShowSessions, which builds the lower pane from that same records array. The
 * two filters are exclusive: FilterCall clears the IP filter, and ApplyAddressFilter clears the
 * callsign filter. A change of selection in the upper grid only rebuilds the lower pane from the
 * records already loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ArcEngine;
using ArcEngine.ArcObjs;

namespace ArcServer.ArcForms
{
    public sealed class UserSessionHistoryWindow : Form
    {
        private readonly ArCluster cluster;
        private readonly DataGridView users = Grid();
        private readonly DataGridView sessions = Grid();
        /// <summary>
        /// Starts empty so ShowSessions can run before the first refresh; RefreshHistory replaces
        /// it and ShowSessions reads it, so it must be refreshed before the lower pane is rebuilt.
        /// </summary>
        private UserSessionRecord[] records = new UserSessionRecord[0];
        private readonly Label status = new Label { AutoSize = true };
        private readonly TextBox address = new TextBox { Width = 170 };
        /// <summary>
        /// Normalized IP or null; when set, the lower pane lists every matching session whatever
        /// callsign is selected.
        /// </summary>
        private string remoteFilter;
        /// <summary>
        /// Callsign or null, matched case-insensitively in RefreshHistory; it is null whenever an
        /// IP filter was applied last.
        /// </summary>
        private string callFilter;
        public UserSessionHistoryWindow(ArCluster cluster)
        {
            this.cluster = cluster;
            Text = "User Session History"; Size = new Size(1100, 650); MinimumSize = new Size(750, 450);
            StartPosition = FormStartPosition.CenterScreen;
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(users);
            split.Panel2.Controls.Add(sessions);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            Button refresh = new Button { Text = "Refresh", AutoSize = true };
            refresh.Click += delegate { RefreshHistory(); };
            Button filter = new Button { Text = "Filter IP", AutoSize = true };
            Button clear = new Button { Text = "Clear filters", AutoSize = true };
            filter.Click += delegate { ApplyAddressFilter(); };
            // Clears the address box and both filters, then reloads, so nothing narrows the view
            // any more.
            clear.Click += delegate { address.Clear(); remoteFilter = null; callFilter = null; RefreshHistory(); };
            address.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode != Keys.Return) return;
                ApplyAddressFilter(); args.SuppressKeyPress = true;
            };
            bar.Controls.Add(new Label { Text = "Remote IP:", AutoSize = true }); bar.Controls.Add(address);
            bar.Controls.Add(filter); bar.Controls.Add(clear); bar.Controls.Add(refresh); bar.Controls.Add(status);
            TextBox note = new TextBox
            {
                Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, Height = 75,
                BorderStyle = BorderStyle.None, BackColor = SystemColors.Control, TabStop = false,
                Text = "Local incoming Telnet users only. Times are UTC. Memory history resets on restart. " +
                    "Repeated short sessions are a diagnostic clue; no automatic blocking. " +
                    "Retained counts may be incomplete at capacity. Negative reconnect gaps indicate overlapping sessions for the same callsign. " +
                    "An IP filter shows all matching callsigns in the lower pane. Failed pre-login connections are not user sessions. " +
                    "Addresses are observed endpoints, not proof of a unique person."
            };
            Controls.Add(split); Controls.Add(bar); Controls.Add(note);
            // Both grids get the same callbacks, so picking a callsign or an address in either
            // pane applies the same filter.
            SessionHistoryActions.Attach(this, cluster, users, "Callsign", "Observed remote addresses",
                delegate(string call) { FilterCall(call); }, delegate(string ip) { FilterIp(ip); });
            SessionHistoryActions.Attach(this, cluster, sessions, "Callsign", "Remote address",
                delegate(string call) { FilterCall(call); }, delegate(string ip) { FilterIp(ip); });
            // Rebuilds only the lower pane from the records already loaded, without re-reading the
            // history.
            users.SelectionChanged += delegate { ShowSessions(); };
            // The splitter is set once the form is shown, so it uses the laid-out height: a
            // 500-pixel split gives 250, and anything under 240 gives the 120 floor.
            Shown += delegate { split.SplitterDistance = Math.Max(120, split.Height / 2); RefreshHistory(); };
        }
        private static DataGridView Grid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false
            };
        }

        /// <summary>
        /// Switches to a callsign-only filter by clearing the address box and the IP filter before
        /// reloading.
        /// </summary>
        private void FilterCall(string call)
        {
            address.Clear();
            remoteFilter = null;
            callFilter = call;
            RefreshHistory();
        }

        /// <summary>
        /// Goes through the same check as typed input, so an address that fails normalization
        /// leaves the earlier filter in place and only updates the status text.
        /// </summary>
        private void FilterIp(string ip)
        {
            address.Text = ip;
            ApplyAddressFilter();
        }

        /// <summary>
        /// Arguments come in name, type pairs, so Table("A", typeof(string), "B", typeof(int))
        /// makes two columns; an odd count, or an entry of the wrong kind, throws.
        /// </summary>
        private static DataTable Table(params object[] columns)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < columns.Length; i += 2) table.Columns.Add((string)columns[i], (Type)columns[i + 1]);
            return table;
        }
        private void ApplyAddressFilter()
        {
            string normalized = null;
            // A blank box leaves normalized null, which removes the IP filter; invalid text
            // returns early, keeping both old filters and skipping the reload.
            if (!string.IsNullOrWhiteSpace(address.Text) && !UserSessionLookup.TryNormalizeIp(address.Text, out normalized))
            { status.Text = "Enter an IPv4 or IPv6 address. Previous filter remains active."; return; }
            remoteFilter = normalized;
            // Applying an address drops any callsign filter, so the lower pane can show every
            // callsign seen at that address.
            callFilter = null;
            RefreshHistory();
        }
        private void RefreshHistory()
        {
            // Rebinding resets the grid's current row, so the selected callsign is saved here and
            // selected again after the new table is bound.
            string selected = users.CurrentRow == null ? null : Convert.ToString(users.CurrentRow.Cells["Callsign"].Value);
            // UserSessionLookup.Filter applies the address filter; the callsign filter is then
            // applied here, ignoring case.
            records = UserSessionLookup.Filter(cluster.GetUserSessionHistory(), remoteFilter)
                .Where(r => callFilter == null || string.Equals(r.Callsign, callFilter, StringComparison.OrdinalIgnoreCase)).ToArray();
            DataTable userRows = Table("Callsign", typeof(string), "Observed remote addresses", typeof(string),
                "Logins in 10 min", typeof(int), "Short completed (<30 s)", typeof(int), "Median seconds", typeof(double),
                "Active", typeof(int), "Last disconnect UTC", typeof(DateTime), "Last reason", typeof(string));
            foreach (UserSessionSummary row in UserSessionSummary.Create(records, DateTime.UtcNow))
                userRows.Rows.Add(row.Callsign, row.ObservedAddresses, row.RecentLogins, row.ShortSessions,
                    row.MedianSeconds.HasValue ? (object)Math.Round(row.MedianSeconds.Value, 1) : DBNull.Value,
                    row.Active, row.LastDisconnectUtc.HasValue ? (object)row.LastDisconnectUtc.Value : DBNull.Value, row.LastReason);
            // The grid shows rows in the default view's order: the most logins in the last 10
            // minutes first, with ties in alphabetical order.
            userRows.DefaultView.Sort = "[Logins in 10 min] DESC, Callsign ASC";
            users.DataSource = userRows;
            // Auto-sizing is turned off for this column so a long list of addresses cannot widen
            // it past 300 pixels; the full text stays available in the cell tooltip.
            DataGridViewColumn addressColumn = users.Columns["Observed remote addresses"];
            addressColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            addressColumn.Width = 300;
            addressColumn.ToolTipText = "Distinct addresses in the retained sessions. Hover a truncated cell to see the full list.";
            foreach (DataGridViewRow row in users.Rows)
            {
                // Callsigns with three or more completed sessions under 30 seconds are
                // highlighted, but nothing else is done with them.
                if (Convert.ToInt32(row.Cells["Short completed (<30 s)"].Value) >= 3) row.DefaultCellStyle.BackColor = Color.LightGoldenrodYellow;
                // Setting CurrentCell selects the saved callsign again; if that callsign is gone
                // after filtering, no row matches and the grid keeps its default selection.
                if (Convert.ToString(row.Cells["Callsign"].Value) == selected) users.CurrentCell = row.Cells[0];
            }
            // Example: callsign filter ABC with no IP filter gives text starting "Callsign ABC:
            // Last hour: ", followed by the completed and active counts from the filtered records.
            status.Text = (callFilter == null ? "" : "Callsign " + callFilter + ": ") +
                (remoteFilter == null ? "Last hour: " : "IP " + remoteFilter + ": ") +
                records.Count(r => r.LogoutUtc != null) + " retained completed sessions; " + records.Count(r => r.LogoutUtc == null) +
                " active. Up to 100 per user / 10,000 total completed.";
            // Called directly so the lower pane matches the new records even when the selection
            // did not change.
            ShowSessions();
        }
        private void ShowSessions()
        {
            // With no current row, call is null and, unless an IP filter is set, the lower pane is
            // empty.
            string call = users.CurrentRow == null ? null : Convert.ToString(users.CurrentRow.Cells["Callsign"].Value);
            DataTable rows = Table("Callsign", typeof(string), "Login UTC", typeof(DateTime), "Logout UTC", typeof(DateTime),
                "Duration seconds", typeof(double), "Reconnect gap seconds", typeof(double), "Remote address", typeof(string),
                "Reason", typeof(string), "Session ID", typeof(string));
            // Holds the last logout of each callsign, because an IP filter can mix sessions from
            // several callsigns in one list.
            Dictionary<string, DateTime?> lastByCall = new Dictionary<string, DateTime?>();
            // With an IP filter, all filtered records are listed; without one, only the selected
            // callsign's records are listed. Login order is needed to compute the gaps.
            foreach (UserSessionRecord row in records.Where(r => remoteFilter != null || r.Callsign == call).OrderBy(r => r.LoginUtc))
            {
                // TryGetValue leaves previous null for a callsign's first session, so its gap cell
                // is blank.
                DateTime? previous; lastByCall.TryGetValue(row.Callsign, out previous);
                // Gap is this login minus the previous logout: logout 10:00:00 and login 10:00:12
                // give 12.0, while a login at 10:00:00 before a logout at 10:00:05 gives -5.0 for
                // overlapping sessions.
                object gap = previous == null ? DBNull.Value : (object)Math.Round((row.LoginUtc - previous.Value).TotalSeconds, 1);
                rows.Rows.Add(row.Callsign, row.LoginUtc, row.LogoutUtc == null ? DBNull.Value : (object)row.LogoutUtc.Value,
                    Math.Round(row.DurationSeconds, 1), gap, row.RemoteAddress, row.Reason, row.SessionId.ToString("N"));
                // An active session stores null, so the next session for that callsign also shows
                // a blank gap.
                lastByCall[row.Callsign] = row.LogoutUtc;
            }
            sessions.DataSource = rows;
            // Both grids are formatted again because each bind regenerates their columns and loses
            // the earlier date format.
            foreach (DataGridView grid in new[] { users, sessions })
                foreach (DataGridViewColumn column in grid.Columns)
                    if (column.ValueType == typeof(DateTime)) column.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
        }
    }
}

/*
 * Shows a filterable grid of direct node-to-node peer sessions taken from the cluster's node
 * session history. The constructor builds a filter bar, the grid and a fixed note, and waits for
 * the Shown event before the first load. ApplyFilters checks the typed address, stores the remote
 * and peer filters in fields, then calls RefreshHistory. RefreshHistory re-reads the full history
 * on every call, applies those stored fields and binds a newly built DataTable. Clear, Refresh and
 * the row-action callbacks all end in RefreshHistory, so the grid follows the stored filters, not
 * whatever text is currently in the boxes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ArcEngine;
using ArcEngine.ArcObjs;

namespace ArcServer.ArcForms
{
    public sealed class NodeSessionHistoryWindow : Form
    {
        private readonly ArCluster cluster;
        private readonly DataGridView sessions = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
        private readonly TextBox address = new TextBox { Width = 170 };
        private readonly TextBox peer = new TextBox { Width = 110 };
        private readonly Label status = new Label { AutoSize = true };
        /// <summary>
        /// Normalized address to match, or null for no address filter; only ApplyFilters sets it,
        /// and only after TryNormalizeIp succeeds, while Clear resets it.
        /// </summary>
        private string remoteFilter;
        /// <summary>
        /// Must stay non-null because RefreshHistory reads its Length; empty means any peer, which
        /// is why Clear resets it to an empty string rather than null.
        /// </summary>
        private string peerFilter = "";
        public NodeSessionHistoryWindow(ArCluster cluster)
        {
            this.cluster = cluster;
            Text = "Node Session History"; Size = new Size(1250, 650); MinimumSize = new Size(850, 450);
            StartPosition = FormStartPosition.CenterParent;
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            Button apply = new Button { Text = "Apply filters", AutoSize = true };
            Button clear = new Button { Text = "Clear", AutoSize = true };
            Button refresh = new Button { Text = "Refresh", AutoSize = true };
            // Clear empties both boxes and both stored filters before reloading, so no old filter
            // outlives the visible reset.
            apply.Click += delegate { ApplyFilters(); }; clear.Click += delegate { address.Clear(); peer.Clear(); remoteFilter = null; peerFilter = ""; RefreshHistory(); };
            refresh.Click += delegate { RefreshHistory(); };
            // Enter in either box applies both filters at once; SuppressKeyPress keeps the key
            // from also reaching the text box as a keypress.
            foreach (TextBox box in new[] { address, peer }) box.KeyDown += delegate(object sender, KeyEventArgs args) { if (args.KeyCode != Keys.Return) return; ApplyFilters(); args.SuppressKeyPress = true; };
            bar.Controls.Add(new Label { Text = "Remote IP:", AutoSize = true }); bar.Controls.Add(address);
            bar.Controls.Add(new Label { Text = "Peer callsign:", AutoSize = true }); bar.Controls.Add(peer);
            bar.Controls.Add(apply); bar.Controls.Add(clear); bar.Controls.Add(refresh);
            bar.Controls.Add(status);
            TextBox note = new TextBox
            {
                Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, Height = 65,
                BorderStyle = BorderStyle.None, BackColor = SystemColors.Control, TabStop = false,
                Text = "Direct incoming/outgoing ARC/PC peer TCP sessions only; excludes users, indirect nodes and feeds. " +
                    "Protocol ready follows ARC's existing signed-in marker; it is not independent authentication proof. " +
                    "Times are UTC. Last 24 hours, up to 100 per peer/direction and 10,000 completed; resets on restart. " +
                    "DNS/connect failures before TCP connection remain in the log. Outgoing remote port is the configured destination port captured at connection time."
            };
            // The fill grid is added before the docked bar and note, so WinForms docks those first
            // and the grid takes only the space left between them.
            Controls.Add(sessions); Controls.Add(bar); Controls.Add(note);
            // Each callback clears the other box before filling its own, so picking a callsign or
            // an address filters on that one value alone; the callsign goes into the peer box,
            // which RefreshHistory compares against both Callsign and ConfiguredPeer.
            SessionHistoryActions.Attach(this, cluster, sessions, "Peer callsign", "Remote IP",
                delegate(string call) { address.Clear(); peer.Text = call; ApplyFilters(); },
                delegate(string ip) { peer.Clear(); address.Text = ip; ApplyFilters(); }, "Configured peer");
            Shown += delegate { RefreshHistory(); };
        }
        private void ApplyFilters()
        {
            string normalized = null;
            // A blank box leaves normalized null, which removes the address filter; a non-blank
            // value that fails normalization returns here, so both stored filters keep their old
            // values and the grid is not reloaded.
            if (!string.IsNullOrWhiteSpace(address.Text) && !UserSessionLookup.TryNormalizeIp(address.Text, out normalized))
            { status.Text = "Enter an IPv4 or IPv6 address. Previous filters remain active."; return; }
            // Trimming lets " abc " match "abc"; RefreshHistory also ignores case.
            remoteFilter = normalized; peerFilter = peer.Text.Trim(); RefreshHistory();
        }
        private void RefreshHistory()
        {
            // Every refresh fetches the whole history; the filtered subset fills the grid, but the
            // active count in the status line uses this unfiltered array.
            NodeSessionRecord[] all = cluster.GetNodeSessionHistory();
            // A record passes when it matches the address filter, if one is set, and when the peer
            // text equals its Callsign or its ConfiguredPeer, ignoring case; the newest
            // connections sort first.
            NodeSessionRecord[] records = all.Where(r => (remoteFilter == null ||
                UserSessionLookup.SameAddress(r.RemoteAddress, remoteFilter)) &&
                (peerFilter.Length == 0 || string.Equals(r.Callsign, peerFilter, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.ConfiguredPeer, peerFilter, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(r => r.ConnectedUtc).ToArray();
            // Columns are created grouped by type, not in display order; the display order is set
            // after binding below.
            DataTable table = new DataTable();
            foreach (string text in new[] { "Peer callsign", "Configured peer", "Direction", "Remote IP", "Configured destination", "Protocol", "Outcome", "Reason", "Session ID" })
                table.Columns.Add(text, typeof(string));
            table.Columns.Add("Remote port", typeof(int));
            foreach (string dates in new[] { "Connected UTC", "Protocol ready UTC", "Disconnected UTC" })
                table.Columns.Add(dates, typeof(DateTime));
            table.Columns.Add("Duration seconds", typeof(double));
            foreach (NodeSessionRecord record in records)
            {
                DataRow row = table.NewRow();
                row["Peer callsign"] = record.Callsign; row["Configured peer"] = record.ConfiguredPeer;
                row["Direction"] = record.Direction; row["Remote IP"] = record.RemoteAddress;
                row["Remote port"] = record.RemotePort; row["Configured destination"] = record.ConfiguredDestination;
                row["Protocol"] = record.Protocol; row["Connected UTC"] = record.ConnectedUtc;
                // A missing timestamp is stored as DBNull so the cell stays blank instead of
                // showing a default date.
                row["Protocol ready UTC"] = record.ReadyUtc.HasValue ? (object)record.ReadyUtc.Value : DBNull.Value;
                row["Disconnected UTC"] = record.DisconnectedUtc.HasValue ? (object)record.DisconnectedUtc.Value : DBNull.Value;
                // Rounded to one decimal, so 12.34 becomes 12.3.
                row["Duration seconds"] = Math.Round(record.DurationSeconds, 1);
                // Outcome comes from the two timestamps: disconnected after ready gives
                // Disconnected, disconnected before ready gives Login incomplete, open and ready
                // gives Connected, and open but not ready gives Login pending.
                row["Outcome"] = record.DisconnectedUtc.HasValue ? (record.ReadyUtc.HasValue ? "Disconnected" : "Login incomplete") : (record.ReadyUtc.HasValue ? "Connected" : "Login pending");
                row["Reason"] = record.Reason; row["Session ID"] = record.SessionId.ToString("N");
                table.Rows.Add(row);
            }
            sessions.DataSource = table;
            // Binding regenerates the grid columns from the table, so display order and date
            // format are set again after each DataSource assignment; these names must match the
            // table's column names exactly for the lookup to find a column.
            string[] order = new[] { "Peer callsign", "Configured peer", "Direction", "Remote IP", "Remote port", "Configured destination", "Protocol", "Connected UTC", "Protocol ready UTC", "Disconnected UTC", "Duration seconds", "Outcome", "Reason", "Session ID" };
            for (int i = 0; i < order.Length; i++) sessions.Columns[order[i]].DisplayIndex = i;
            foreach (DataGridViewColumn column in sessions.Columns)
                if (column.ValueType == typeof(DateTime)) column.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
            // Example: 3 filtered rows and 2 open records anywhere in the history read "3 shown; 2
            // active; ...".
            status.Text = records.Length + " shown; " + all.Count(r => r.DisconnectedUtc == null) + " active; retained history may be incomplete at capacity.";
        }
    }
}

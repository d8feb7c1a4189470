/*
 * Attaches a right-click menu to a session-history grid and runs the lookups that menu offers. A
 * right mouse press first moves the selection to the clicked cell. The menu is then rebuilt from
 * that row each time it opens, with copy actions, callsign actions, per-IP submenus and log-viewer
 * filters. Reverse DNS lookups share a two-slot semaphore: ShowReverseDns takes a slot and Resolve
 * releases it. Lookups run off the UI thread, and their results go into a modeless window only
 * while that window is still open.
 */
using ArcEngine;
using ArcCmds = ArcEngine.ArcCmds;
using ArcServerConfig = ArcEngine.ArcServerConfig;
using ArcEngine.ArcObjs;
using ArcShared.ArcUtils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ArcServer.ArcForms
{
    internal static class SessionHistoryActions
    {
        /// <summary>
        /// Limits reverse DNS lookups to two at a time. Wait(0) in ShowReverseDns takes a slot
        /// without blocking, and Resolve releases it in its finally block. A slot is therefore held
        /// until the lookup itself ends, even after the window has shown a timeout.
        /// </summary>
        private static readonly SemaphoreSlim dnsSlots = new SemaphoreSlim(2, 2);
        /// <summary>
        /// The column names are read by name from each row. filterCall and filterIp are the
        /// caller's callbacks for narrowing the grid, and fallbackCallColumn is read only when the
        /// call column is blank.
        /// </summary>
        internal static void Attach(Form owner, ArCluster cluster, DataGridView grid,
            string callColumn, string ipColumn, Action<string> filterCall, Action<string> filterIp,
            string fallbackCallColumn = null)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            grid.ContextMenuStrip = menu;
            grid.Disposed += (a, b) => menu.Dispose();
            // Without this step, a right click would open the menu on whatever row was current
            // before. A hit outside any cell (a header or empty area) sets CurrentCell to null, so
            // Opening finds no current row and cancels.
            grid.MouseDown += (sender, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
                grid.ClearSelection();
                grid.CurrentCell = hit.RowIndex < 0 || hit.ColumnIndex < 0 ? null :
                    grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
                if (grid.CurrentCell != null) grid.CurrentRow.Selected = true;
            };
            menu.Opening += (sender, e) =>
            {
                // The previous opening's items are disposed, not just cleared. Their handlers
                // captured values from an earlier row.
                foreach (ToolStripItem old in menu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
                menu.Items.Clear();
                DataGridViewRow row = grid.CurrentRow;
                // Cancelling here means no menu appears when no row is current.
                if (row == null) { e.Cancel = true; return; }
                string cell = grid.CurrentCell == null ? "" : Convert.ToString(grid.CurrentCell.Value);
                DataGridViewColumn[] visibleColumns = grid.Columns.Cast<DataGridViewColumn>()
                    .Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToArray();
                // Builds a tab-separated line from the visible columns in display order. Embedded
                // CR, LF and tab characters become spaces, so a pasted row stays on one line with
                // its columns aligned. For example, "a\tb" is copied as "a b".
                string line = string.Join("\t", visibleColumns.Select(c => Convert.ToString(row.Cells[c.Index].FormattedValue)
                    .Replace("\r", " ").Replace("\n", " ").Replace("\t", " ")));
                // Gives one "Header: value" line per visible column. Unlike the row copy, line
                // breaks inside values are kept.
                string details = string.Join(Environment.NewLine, visibleColumns.Select(c =>
                    c.HeaderText + ": " + Convert.ToString(row.Cells[c.Index].FormattedValue)));
                // The cell copy uses the raw cell value, not the formatted one. The item is
                // disabled when that value is empty.
                menu.Items.Add("Copy cell", null, (a, b) => Copy(owner, cell)).Enabled = cell.Length > 0;
                menu.Items.Add("Copy row", null, (a, b) => Copy(owner, line));
                menu.Items.Add("Copy details", null, (a, b) => Copy(owner, details));
                // Value returns an empty string for a missing column or a null cell, so Trim is
                // safe here. An empty result disables the callsign items below.
                string call = Value(row, callColumn).Trim();
                if (call.Length == 0 && fallbackCallColumn != null) call = Value(row, fallbackCallColumn).Trim();
                string selectedCall = call;
                string normalizedCall;
                // The lookup item is enabled only when normalization succeeds. The handler uses
                // the normalized form, while the other callsign actions use the trimmed raw call.
                bool normalizedAvailable = UtilsCallsign.TryNormalizeTelnetUserCall(call, out normalizedCall);
                menu.Items.Add("HamMELMELIO lookup", null, (a, b) => ShowHamMelmelio(owner, cluster, normalizedCall)).Enabled =
                    normalizedAvailable;
                menu.Items.Add("Show all sessions for this callsign", null, (a, b) => filterCall(selectedCall)).Enabled = call.Length > 0;
                UserBlockingActions.Add(menu.Items, owner, cluster, false, selectedCall);
                // Filter entries are gathered here and added to the menu only if at least one
                // exists (see below).
                ToolStripMenuItem filtered = new ToolStripMenuItem("Open Log Viewer filtered by");
                if (call.Length > 0) AddLog(filtered, owner, cluster, "Callsign: " + call, call);
                // "Session ID" is a fixed column name. Grids without that column get no session
                // filter.
                string sessionId = Value(row, "Session ID");
                if (sessionId.Length > 0) AddLog(filtered, owner, cluster, "Session ID", sessionId);
                // The IP column may hold a comma-separated list. Each part that TryNormalizeIp
                // accepts gets its own submenu and log filter, and rejected parts are skipped.
                foreach (string rawIp in Value(row, ipColumn).Split(','))
                {
                    // Declared inside the loop so each submenu's handlers capture their own
                    // address.
                    string target;
                    if (UserSessionLookup.TryNormalizeIp(rawIp, out target))
                    {
                        ToolStripMenuItem ipMenu = new ToolStripMenuItem("IP: " + target);
                        ipMenu.DropDownItems.Add("Copy IP", null, (a, b) => Copy(owner, target));
                        ipMenu.DropDownItems.Add("Show all sessions for this IP", null, (a, b) => filterIp(target));
                        ipMenu.DropDownItems.Add("Reverse DNS lookup", null, (a, b) => ShowReverseDns(owner, target));
                        ipMenu.DropDownItems.Add(new ToolStripSeparator());
                        ipMenu.DropDownItems.Add("Ping IP", null, (a, b) => SessionNetworkDiagnostics.Show(owner, target, NetworkDiagnosticKind.Ping));
                        ipMenu.DropDownItems.Add("Traceroute - IP addresses only", null, (a, b) => SessionNetworkDiagnostics.Show(owner, target, NetworkDiagnosticKind.TraceAddresses));
                        ipMenu.DropDownItems.Add("Traceroute - resolve hop names", null, (a, b) => SessionNetworkDiagnostics.Show(owner, target, NetworkDiagnosticKind.TraceNames));
                        ipMenu.DropDownItems.Add("IP ownership lookup (RIPEstat)", null, (a, b) => SessionNetworkDiagnostics.ShowOwnership(owner, target));
                        UserBlockingActions.Add(ipMenu.DropDownItems, owner, cluster, true, target);
                        menu.Items.Add(ipMenu);
                        AddLog(filtered, owner, cluster, "IP: " + target, target);
                    }
                }
                // An empty submenu is never shown; it is disposed instead.
                if (filtered.DropDownItems.Count > 0) menu.Items.Add(filtered);
                else filtered.Dispose();
            };
        }

        /// <summary>
        /// Looks up a cell by column name. It returns an empty string when the grid has no such
        /// column, and Convert.ToString also turns a null cell value into an empty string.
        /// </summary>
        private static string Value(DataGridViewRow row, string column)
        {
            return row.DataGridView.Columns.Contains(column) ? Convert.ToString(row.Cells[column].Value) : "";
        }

        /// <summary>
        /// Adds a log-viewer entry that opens with term as its filter. The viewer's parent is the
        /// first open MainForm, or owner when none is open.
        /// </summary>
        private static void AddLog(ToolStripMenuItem menu, Form owner, ArCluster cluster, string label, string term)
        {
            menu.DropDownItems.Add(label, null, (a, b) => ArcShared.Logging.LogViewer.ShowWindow(
                System.Windows.Forms.Application.OpenForms.OfType<MainForm>().FirstOrDefault() ?? owner,
                "ArcServer.log", true, "Combined", null, cluster.Call, ArcShared.ArcUtils.UtilsVersion.LongVersion, term, null));
        }

        /// <summary>
        /// Nothing is copied for empty text. A clipboard held by another process throws
        /// ExternalException, which is reported in a message box instead of escaping the click
        /// handler.
        /// </summary>
        private static void Copy(Form owner, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try { Clipboard.SetText(text); }
            catch (System.Runtime.InteropServices.ExternalException)
            { MessageBox.Show(owner, "Clipboard is busy; try again.", owner.Text); }
        }

        /// <summary>
        /// Turns a reverse lookup into display text and does not throw. A blank host name, or one
        /// that parses as an IP literal, counts as no reverse name. "Resolves back" means some
        /// address in the forward list matches the observed IP by SameAddress. The finally block
        /// must run once for every slot taken in ShowReverseDns.
        /// </summary>
        private static async Task<string> Resolve(IPAddress ip)
        {
            try
            {
                IPHostEntry host = await Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
                IPAddress parsed;
                if (string.IsNullOrWhiteSpace(host.HostName) || IPAddress.TryParse(host.HostName, out parsed))
                    return "No reverse DNS hostname was returned.";
                bool reversible = host.AddressList.Any(a => UserSessionLookup.SameAddress(a.ToString(), ip.ToString()));
                return "Hostname: " + host.HostName + Environment.NewLine +
                    "Hostname resolves back to observed IP: " + (reversible ? "Yes" : "No") +
                    Environment.NewLine + "DNS names do not establish a user's identity.";
            }
            catch (Exception)
            { return "Reverse DNS lookup unavailable or failed. The observed IP is unchanged."; }
            finally { dnsSlots.Release(); }
        }

        private static async void ShowReverseDns(Form owner, string address)
        {
            IPAddress ip;
            // Unparseable addresses are ignored without a message and without taking a slot.
            if (!IPAddress.TryParse(address, out ip)) return;
            if (!dnsSlots.Wait(0))
            {
                MessageBox.Show(owner, "Two DNS lookups are still running. Try again shortly.", "Reverse DNS lookup");
                return;
            }
            DateTimeOffset started = DateTimeOffset.Now;
            Stopwatch elapsed = Stopwatch.StartNew();
            Form result = new Form
            { Text = "Reverse DNS — " + address, StartPosition = FormStartPosition.CenterParent,
              Size = new Size(620, 360), MinimumSize = new Size(400, 250), ShowInTaskbar = false };
            TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Both, WordWrap = false, Text = "Looking up " + address + "…" };
            result.Controls.Add(text);
            ArcShared.Forms.DesktopTypography.Apply(result);
            result.Show(owner);
            // Task.Run keeps any synchronous part of the DNS call off the UI thread.
            Task<string> lookup = Task.Run(() => Resolve(ip));
            // Races the lookup against a 10-second delay. On timeout the lookup keeps running and
            // releases its slot only when it finishes. This await resumes on the UI thread, so the
            // text box is updated there.
            string value = await Task.WhenAny(lookup, Task.Delay(10000)) == lookup ? await lookup :
                "Lookup timed out after 10 seconds. The resolver may still be finishing.";
            // The user may close the window during the wait. In that case the result is dropped.
            if (!result.IsDisposed)
                text.Text = "Observed IP: " + address + Environment.NewLine +
                    "Started: " + started.ToString("yyyy-MM-dd HH:mm:ss zzz") + Environment.NewLine +
                    value + Environment.NewLine +
                    "Completed: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + Environment.NewLine +
                    "Elapsed: " + elapsed.Elapsed.TotalSeconds.ToString("F1") + " seconds";
        }

        /// <summary>
        /// Does nothing for an empty call. An account with a missing callsign or password stops the
        /// lookup with a setup prompt before any window opens.
        /// </summary>
        internal static async void ShowHamMelmelio(Form owner, ArCluster cluster, string call)
        {
            if (string.IsNullOrEmpty(call)) return;
            ArcServerConfig.HamMelmelioCfg account = cluster.GetArcServerCfg().Configuration.HamMelmelio;
            if (account == null || string.IsNullOrEmpty(account.Callsign) || string.IsNullOrEmpty(account.Password))
            {
                MessageBox.Show(owner, "Configure the HamMELMELIO account callsign and password in Setup before using this lookup.",
                    "HamMELMELIO lookup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Copies the credentials at click time, so the background lookup does not read the
            // live configuration while it runs.
            ArcServerConfig.HamMelmelioCfg snapshot = new ArcServerConfig.HamMelmelioCfg
            { Callsign = account.Callsign, Password = account.Password, Url = account.Url };
            Form result = new Form
            { Text = "HamMELMELIO lookup — " + call, StartPosition = FormStartPosition.CenterParent, Size = new Size(620, 520),
              MinimumSize = new Size(400, 300), ShowInTaskbar = false };
            TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                WordWrap = false, ScrollBars = ScrollBars.Both, Text = "Looking up " + call + " at HamMELMELIO.com…" };
            result.Controls.Add(text);
            ArcShared.Forms.DesktopTypography.Apply(result);
            result.Show(owner);
            try
            {
                // The lookup runs on a worker thread and receives the call with its SSID removed.
                // The returned lines are shown one per text-box line.
                string[] lines = await Task.Run(() => ArcCmds.User.Operating.ShowHamMelmelio.Lookup(snapshot,
                    UtilsCallsign.GetNoSsidCall(call)));
                if (!result.IsDisposed) text.Text = string.Join(Environment.NewLine, lines);
            }
            catch (Exception)
            {
                // Any failure is replaced by a fixed message, and only while the window is still
                // open.
                if (!result.IsDisposed)
                    text.Text = "HamMELMELIO lookup failed. Check the configured account and service availability. No connection or filter settings were changed.";
            }
        }
    }
}

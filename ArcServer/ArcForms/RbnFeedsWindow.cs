/*
 * Shows a dialog for choosing one RBN feed per role for this cluster instance: the CwRtty role on
 * port 7000 and the FtModes role on port 7001 or 7002. Each role gets a FeedControls group that
 * works on cloned copies of the existing feed entries. If a role has no entries, the group adds a
 * disabled default. On save, a fresh list of cloned clients is built, and each group writes its
 * choice into it. The list is then validated, any custom endpoints are confirmed, and only then is
 * the list handed to the cluster to store. A timer keeps each group's connection status current
 * while the window is open, and RbnOtherInstances adds a note about feeds enabled in other running
 * ArcServer processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ArcEngine;
using ArcEngine.ArcServerConfig.Io;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcShared.Forms;
using static ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint;
using static ArcEngine.ArcServerConfig.Io.RbnFeedPolicy;

namespace ArcServer.ArcForms
{
    /// <summary>User-facing RBN setup; one feed per role.</summary>
    internal sealed class RbnFeedsWindow : Form
    {
        private readonly ArCluster arc;
        /// <summary>
        /// One control group per role: cw for the port 7000 role, ft for the port 7001 role.
        /// </summary>
        private readonly FeedControls cw, ft;
        /// <summary>
        /// Polls connection status every 2 seconds; it is started on Shown and disposed when the
        /// form closes.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        internal RbnFeedsWindow(ArCluster arc)
        {
            this.arc = arc;
            var cfg = arc.GetArcServerCfg();
            // When a review is needed, the title, the intro text and the Cancel caption change to
            // ask the user to confirm their choices.
            var review = ReviewNeeded(cfg);
            Text = (review ? "Review RBN Feeds — " : "RBN Feeds — ") + arc.Call;
            Font = DesktopTypography.Regular;
            AutoScaleMode = AutoScaleMode.Font;
            int requestedWidth = 760, requestedHeight = 860;
            var area = Screen.FromControl(this).WorkingArea;
            // Height is capped 80 pixels short of the screen's working area. On a 768-pixel
            // working area, for example, the client height is 688 rather than 860, and the scroll
            // panel handles the overflow.
            ClientSize = new Size(requestedWidth, Math.Min(requestedHeight, area.Height - 80));
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            var scrollArea = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // Docked to the top and auto-sized inside an AutoScroll panel, so the content keeps
            // its natural height and the outer panel scrolls when the window is shorter.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
                ColumnCount = 1,
                RowCount = 4
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            scrollArea.Controls.Add(panel);
            Controls.Add(scrollArea);
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(680, 0),
                Margin = new Padding(0, 0, 0, 10),
                Text = "Incoming, read-only spot feeds for " + arc.Call + ".\r\n"
                    + "Spots go only to local users whose filters allow them; never to cluster peers.\r\n"
                    + (review ? "Review your choices. New FT Modes enablement takes effect only when you save.\r\n" : "")
                    + RbnOtherInstances.Describe()
            });
            cw = new FeedControls(arc, 7000, false);
            // The FT checkbox starts checked when a pending review suggests enabling FT, even if
            // no FT entry is enabled yet.
            ft = new FeedControls(arc, 7001, cfg.RbnReviewPending && cfg.RbnSuggestedFtEnable);
            panel.Controls.Add(cw.Group);
            panel.Controls.Add(ft.Group);
            panel.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(680, 0), Text = "One feed per role may be enabled in this instance. Selecting a replacement disables other entries for that role. User filters are unchanged." });
            var cancel = new Button { AutoSize = true, Text = review ? "Decide later" : "Cancel", DialogResult = DialogResult.Cancel };
            // Has no DialogResult of its own, so the window stays open unless Save succeeds and
            // sets OK itself.
            var ok = new Button { AutoSize = true, Text = "Save choices" };
            ok.Click += Save;
            var buttons = EditorButtonBar.Create(ok, cancel);
            Controls.Add(buttons);
            CancelButton = cancel;
            timer.Tick += (s, e) =>
                { cw.RefreshStatus(); ft.RefreshStatus(); };
            // Status is filled in as soon as the window appears, then refreshed by the timer.
            Shown += (s, e) =>
                { cw.RefreshStatus(); ft.RefreshStatus(); timer.Start(); };
            FormClosed += (s, e) => timer.Dispose();
        }

        /// <summary>
        /// Builds a working client list, lets both groups write into it, then validates and saves
        /// it. Any exception leaves the window open with the error shown and nothing stored,
        /// because the cluster only receives the list through SaveRbnFeedChoices at the end.
        /// </summary>
        private void Save(object sender, EventArgs args)
        {
            try
            {
                var cfg = arc.GetArcServerCfg();
                // Non-feed clients plus the existing feeds, all cloned, so the edits below never
                // change the loaded configuration objects.
                var clients = cfg.IoDevices.Client.List.Where(c => !IsFeed(c))
                    .Concat(Feeds(cfg))
                    .Select(Clone).ToList();
                // CW runs first, so its edited connection name is already in the list that FT's
                // validation receives.
                cw.Apply(clients); ft.Apply(clients);
                RbnFeedPolicy.Validate(clients);
                // Collects feed entries that are not standard, whether enabled or not. An entry is
                // left out if an existing feed with the same Id, kind and address already had it,
                // so a custom endpoint saved before is not asked about again.
                var unexpected = clients.Where(IsFeed).Where(c => !IsStandard(c) &&
                        !Feeds(cfg).Any(old => old.Id == c.Id && Kind(old) == Kind(c)
                        && SameAddress(old, c))).ToArray();
                if (unexpected.Length > 0)
                {
                    // No is the default button; any answer but Yes cancels the save and keeps the
                    // window open.
                    if (MessageBox.Show(this,
                        "You are saving NON-standard RBN endpoints:\r\n"
                        + string.Join("\r\n", unexpected.Select(c => Name(RolePort(c)) + ": " + c.IpAddress + ":" + c.Port))
                        + "\r\n\r\nConfirm each endpoint supplies its assigned RBN feed. It will be read-only and its spots will stay local to users. A local relay may intentionally serve several instances.",
                        "Confirm custom RBN endpoints", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                }
                // Warnings come back after the choices are stored; they are shown, but the window
                // still closes with OK.
                var warnings = arc.SaveRbnFeedChoices(clients);
                if (warnings.Length > 0)
                    MessageBox.Show(this, string.Join(Environment.NewLine, warnings),
                        "RBN choices saved — connection status", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "RBN Feeds", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Copies the constructor fields plus Id and RbnFeedRole into a new object, so the dialog
        /// can edit freely and Save can match edited entries back by Id.
        /// </summary>
        internal static ClientIoCfg Clone(ClientIoCfg c) => new ClientIoCfg(c.Type, c.Description, c.Enabled, c.IpAddress, c.Port, c.ConnectTo, c.ConnectAs, c.Password) { Id = c.Id, RbnFeedRole = c.RbnFeedRole };

        /// <summary>
        /// Controls for one role, keyed by its standard port: 7000 selects the CwRtty role, and any
        /// other value selects FtModes. It holds cloned entries for that role, and the combo box
        /// index maps directly into entries.
        /// </summary>
        private sealed class FeedControls
        {
            private readonly ArCluster arc;
            private readonly int port;
            private readonly CheckBox enabled;
            private readonly ComboBox choices;
            private readonly TextBox hostname, connectionName;
            private readonly NumericUpDown endpointPort;
            private readonly Label endpointNotice, login, status;
            internal readonly GroupBox Group;
            private readonly List<ClientIoCfg> entries;

            internal FeedControls(ArCluster arc, int port, bool suggestEnable)
            {
                this.arc = arc; this.port = port;
                entries = Feeds(arc.GetArcServerCfg())
                    .Where(c => RolePort(c) == port).Select(Clone).ToList();
                // With no entry for the role, a disabled default is offered so the user can enable
                // one. Its connection name tries CW1RBN, CW2RBN and so on (or FT1RBN…) until no
                // configured client uses it, compared ignoring case.
                if (entries.Count == 0)
                {
                    string identity;
                    var prefix = port == 7000 ? "CW" : "FT";
                    int n = 1;
                    do
                    {
                        identity = prefix + (n++) + "RBN";
                    } while (arc.GetArcServerCfg().IoDevices.Client.List
                        .Any(c => string.Equals(c.ConnectTo, identity, StringComparison.OrdinalIgnoreCase)));
                    entries.Add(new ClientIoCfg(ClientIoType.TelnetExtComment, "Reverse Beacon " + Name(port), false,
                        "telnet.reversebeacon.net", port, identity, arc.Call, ""));
                }
                Group = new GroupBox { Text = Name(port) + (port == 7000 ? " — standard port 7000" : " — port 7001 or 7002 (TXOffset)"), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 26, 10, 12) };
                var fields = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 2,
                    RowCount = 8
                };
                for (int i = 0; i < 8; i++) fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                Group.Controls.Add(fields);
                enabled = new CheckBox { Text = "Enabled", AutoSize = true };
                choices = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var c in entries) choices.Items.Add(c.ConnectTo + " — " + c.Description + " — " + c.IpAddress + ":" + c.Port + (c.Enabled ? " (enabled)" : ""));
                connectionName = new TextBox { Dock = DockStyle.Fill };
                hostname = new TextBox { Dock = DockStyle.Fill };
                login = new Label { AutoSize = true };
                endpointPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = port, Width = 90 };
                endpointNotice = new Label { AutoSize = true };
                status = new Label { AutoSize = true, MaximumSize = new Size(550, 0) };
                fields.Controls.Add(enabled, 0, 0); fields.SetColumnSpan(enabled, 2);
                fields.Controls.Add(new Label { Text = "Feed entry", AutoSize = true }, 0, 1);
                fields.Controls.Add(choices, 1, 1);
                fields.Controls.Add(new Label { Text = "Connection name", AutoSize = true }, 0, 2);
                fields.Controls.Add(connectionName, 1, 2);
                fields.Controls.Add(new Label { Text = "Host / IP", AutoSize = true }, 0, 3);
                fields.Controls.Add(hostname, 1, 3);
                var ports = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
                var restore = new Button { Text = "Restore defaults", AutoSize = true };
                // Resets host and port to the role's standard values; the connection name and
                // login are left as they are.
                restore.Click += (s, e) => { hostname.Text = "telnet.reversebeacon.net"; endpointPort.Value = port; };
                ports.Controls.Add(endpointPort); ports.Controls.Add(restore);
                // Only the FT role gets the shortcut to 7002.
                if (port != 7000)
                {
                    var fast = new Button { Text = "Use 7002 (TXOffset)", AutoSize = true };
                    fast.Click += (s, e) => endpointPort.Value = 7002;
                    ports.Controls.Add(fast);
                }
                fields.Controls.Add(new Label { Text = "Port", AutoSize = true }, 0, 4);
                fields.Controls.Add(ports, 1, 4);
                fields.Controls.Add(endpointNotice, 0, 5); fields.SetColumnSpan(endpointNotice, 2);
                fields.Controls.Add(new Label { Text = "Login", AutoSize = true }, 0, 6);
                fields.Controls.Add(login, 1, 6);
                fields.Controls.Add(status, 0, 7); fields.SetColumnSpan(status, 2);

                hostname.TextChanged += (s, e) => UpdateNotice();
                endpointPort.ValueChanged += (s, e) => UpdateNotice();
                // Loads the selected entry into the edit fields. A stored port outside 1–65535
                // falls back to the role port, because NumericUpDown rejects out-of-range values.
                choices.SelectedIndexChanged += (s, e) => {
                    var c = Selected;
                    connectionName.Text = c == null ? "" : c.ConnectTo;
                    hostname.Text = c == null ? "" : c.IpAddress;
                    endpointPort.Value = c == null || c.Port < 1 || c.Port > 65535 ? port : c.Port;
                    login.Text = c == null ? "Select an entry" : c.ConnectAs;
                    RefreshStatus();
                };
                // The handler above is attached before SelectedIndex is set, so the initial
                // selection fills the fields. With two or more enabled entries nothing is
                // selected, which forces the user to pick one before Save can pass. With exactly
                // one, that entry is selected; otherwise the first entry is.
                var enabledCount = entries.Count(c => c.Enabled);
                enabled.Checked = enabledCount > 0 || suggestEnable;
                choices.SelectedIndex = enabledCount > 1 ? -1 : enabledCount == 1 ? entries.FindIndex(c => c.Enabled) : 0;
            }

            private ClientIoCfg Selected =>
                choices.SelectedIndex >= 0 ? entries[choices.SelectedIndex] : null;

            /// <summary>
            /// Writes this role's choice into clients. Validation runs before any change, so a
            /// rejected name or address leaves the list as it was. After that, every feed of this
            /// role is disabled, and only the selected entry is updated and given the checkbox
            /// state. If the box is unchecked, the selected entry's edits are still written but it
            /// stays disabled.
            /// </summary>
            internal void Apply(List<ClientIoCfg> clients)
            {
                var selected = Selected;
                if (enabled.Checked && selected == null)
                    throw new InvalidOperationException("Select one " + Name(port) + " feed to keep.");
                if (selected != null)
                {
                    // On a bad connection name, focuses and selects the text for correction, then
                    // rethrows so Save shows the message.
                    try { ValidateConnectionName(connectionName.Text, selected.Id, clients); }
                    catch (InvalidOperationException) { connectionName.Focus(); connectionName.SelectAll(); throw; }
                    ValidateAddress(hostname.Text, (int)endpointPort.Value);
                }
                foreach (var old in clients.Where(c => IsFeed(c) && RolePort(c) == port)) old.Enabled = false;
                // Unchecked with nothing selected: the role ends up with all its feeds disabled.
                if (selected == null) return;
                var entry = clients.FirstOrDefault(c => c.Id == selected.Id);
                // When no client has the selection's Id, a clone of the selection is appended.
                if (entry == null) { entry = Clone(selected); clients.Add(entry); }
                entry.ConnectTo = connectionName.Text; entry.IpAddress = Host(hostname.Text);
                // Role and type are forced to match this group, whatever the entry held before.
                entry.Port = (int)endpointPort.Value; entry.RbnFeedRole = port == 7000 ? "CwRtty" : "FtModes";
                entry.Type = ClientIoType.TelnetExtComment; entry.Enabled = enabled.Checked;
            }

            /// <summary>
            /// Compares the kind derived from host and port with this role's expected kind. For
            /// example, the FT group with port 7002 and a host classified as FtModes shows the
            /// TXOffset notice, while 7001 shows the no-TXOffset notice. Any mismatch is reported
            /// as custom.
            /// </summary>
            private void UpdateNotice()
            {
                var kind = Kind(hostname.Text, (int)endpointPort.Value);
                endpointNotice.Text = kind ==
                    (port == 7000 ? RbnFeedKind.CwRtty : RbnFeedKind.FtModes)
                    ? (port == 7000 ? "Standard RBN endpoint"
                        : endpointPort.Value == 7002 ? "FT Modes with TXOffset in Hz; keep only one FT feed enabled."
                        : "Port 7001 has no TXOffset. Use port 7002 for TXOffset filters; keep only one FT feed enabled.")
                    : "Custom endpoint — confirm the feed role when saving changes.";
            }

            /// <summary>
            /// Called by the timer, on Shown and on each selection change. Without a selection it
            /// shows a prompt instead of querying the cluster.
            /// </summary>
            internal void RefreshStatus()
            {
                var c = Selected;
                status.Text = c == null ? "Select the feed to keep; duplicate feeds are held."
                    : arc.RbnFeedStatus(c.Id);
            }
        }
    }

    /// <summary>
    /// Builds the informational text about RBN entries in other running ArcServer processes, read
    /// from their configuration files.
    /// </summary>
    internal static class RbnOtherInstances
    {
        internal static string Describe()
        {
            var found = new List<string>();
            var unreadable = false;
            var current = Process.GetCurrentProcess().Id;
            // Each Process object is disposed after inspection, and the current process is skipped
            // by Id.
            foreach (var p in Process.GetProcessesByName("ArcServer"))
            using (p)
            {
                if (p.Id == current) continue;
                    // Reading another process's MainModule, its files or its XML can fail. Any
                    // failure marks the result as partly unreadable rather than aborting the loop.
                    try { var dir = Path.GetDirectoryName(p.MainModule.FileName);
                        var cfg = Path.Combine(dir, "Cfg");
                        var binding = Path.Combine(dir, "Arc6DataBinding.xml");
                        // When a data binding file sits next to the executable, its instanceId
                        // attribute selects the configuration root instead of the Cfg folder.
                        if (File.Exists(binding)) cfg = ArcShared.ArcUtils.ServerDataBinding.Resolve(dir,
                            ArcShared.ArcUtils.ServerDataPaths.DefaultProgramDataRoot(), ReadXml(binding, 8192).DocumentElement.GetAttribute("instanceId")).ConfigRoot;
                        var doc = ReadXml(Path.Combine(cfg, "ArcServerCfg.xml"), 4194304); var ports = new HashSet<int>();
                        // Collects ports of enabled client and server entries that either carry a
                        // CwRtty or FtModes role or whose address and port Kind does not classify
                        // as None. The set removes duplicate ports.
                        foreach (System.Xml.XmlNode c in doc.SelectNodes("/ArcServer/IoDevices/Client/List/* | /ArcServer/IoDevices/Server/List/*"))
                            if (c["Enabled"] != null && c["Enabled"].InnerText == "true" && c["Port"] != null
                                && int.TryParse(c["Port"].InnerText, out var port) && ((c["RbnFeedRole"] != null && (c["RbnFeedRole"].InnerText == "CwRtty" || c["RbnFeedRole"].InnerText == "FtModes")) || Kind(c["IpAddress"] == null ? "" : c["IpAddress"].InnerText, port) != RbnFeedKind.None)) ports.Add(port);
                        if (ports.Count > 0) found.Add(dir + " (" + string.Join(", ", ports.OrderBy(n => n)) + ")");
                    } catch { unreadable = true; }
            }
            // The coordination note is always included, even when no other instance was found.
            return (found.Count == 0 ? "" : "Other running ARC6 instances have enabled RBN entries: " + string.Join("; ", found) + ".\r\n")
                + (unreadable ? "Some other instances could not be inspected.\r\n" : "")
                + "The one-feed-per-role limit applies to this instance; coordinate upstream subscriptions across instances. Several instances may intentionally share a local relay.";
        }

        /// <summary>
        /// Loads XML with DTDs prohibited, no resolver and a character cap. Exceeding the cap or
        /// meeting a DTD throws, which Describe catches. The binding file is capped at 8192
        /// characters, the configuration at 4194304.
        /// </summary>
        private static System.Xml.XmlDocument ReadXml(string path, int limit)
        {
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = limit };
            using (var reader = System.Xml.XmlReader.Create(path, settings))
            {
                var doc = new System.Xml.XmlDocument { XmlResolver = null };
                doc.Load(reader); return doc;
            }
        }
    }
}

/*
 * Windows Forms dialog that binds check boxes to boolean diagnostic flags in the cluster
 * configuration and a drop-down to the ArcServer.log minimum level. Each check box is keyed by a
 * flag name used twice through reflection: ReadOption reads a property of that name on AppLogCfg,
 * and SetOption calls a method of that name on ArCluster, after which the configuration is saved.
 * The _refreshing flag is raised while RefreshOptions loads values into the controls, so their
 * change events do not write back. A level change is written to the file through
 * ApplicationLogLevelSettings and applied to three log4net repositories, and RefreshStatus
 * rebuilds the status labels after every change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Repository;

namespace ArcServer
{
    // ARC6's logging options dialog plus the application log's minimum severity.
    internal sealed class LoggingOptionsWindow : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LoggingOptionsWindow));
        private readonly ArcEngine.ArCluster _arc;
        /// <summary>
        /// Both change handlers return at once while this is true, so loading or restoring control
        /// values never triggers a save.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Keyed by flag name; RefreshOptions walks it to reload every check box.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _options = new Dictionary<string, CheckBox>();
        private readonly Label _protocolStatus = new Label();
        private readonly Label _applicationStatus = new Label();
        private readonly Label _levelStatus = new Label();
        /// <summary>
        /// Holds the three fixed levels at indexes 0 to 2, plus at most one "Custom: ..." entry at
        /// index 3 when the file holds another value.
        /// </summary>
        private readonly ComboBox _applicationLevel = new ComboBox();
        private readonly Button _locateProtocol = new Button();

        internal LoggingOptionsWindow(ArcEngine.ArCluster arc, Action openViewer)
        {
            _arc = arc;
            Text = "Logging Options";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new System.Drawing.Size(650, 470);
            Size = new System.Drawing.Size(760, 555);
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;

            // Four rows: the intro, the application group across both columns, the Protocol and
            // I/O groups side by side, then the status labels.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(14), AutoScroll = true };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var intro = new Label { AutoSize = true, Text = "Changes save immediately. RBN switches control new feed and application spot lines. Older log lines remain visible.", Margin = new Padding(3, 0, 3, 8) };
            layout.Controls.Add(intro, 0, 0); layout.SetColumnSpan(intro, 2);

            var application = Group("Application diagnostics", out TableLayoutPanel applicationItems);
            var levelRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false, Margin = new Padding(3, 0, 3, 2) };
            levelRow.Controls.Add(new Label { Text = "Application log minimum", AutoSize = true, Margin = new Padding(0, 5, 8, 0) });
            _applicationLevel.DropDownStyle = ComboBoxStyle.DropDownList; _applicationLevel.Width = 100;
            _applicationLevel.Items.AddRange(new object[] { "WARN", "INFO", "DEBUG" });
            _applicationLevel.SelectedIndexChanged += ApplicationLevelChanged;
            new ToolTip().SetToolTip(_applicationLevel, "Minimum severity written to ArcServer.log. WARN is quieter; DEBUG is most detailed.");
            levelRow.Controls.Add(_applicationLevel);
            applicationItems.Controls.Add(levelRow);
            _levelStatus.AutoSize = true; _levelStatus.Margin = new Padding(3, 0, 3, 4); applicationItems.Controls.Add(_levelStatus);
            AddOption(applicationItems, "Telnet Spot Feed spot details", "LogTelnetSpotFeedDetails", "Write an INFO line for each accepted spot from an outgoing Telnet Spot Feed. Warnings, RBN feeds and per-connection I/O capture use their own settings.");
            AddOption(applicationItems, "DX duplicates", "LogDxDupes", "Log DX duplicate rejections at WARN level.");
            AddOption(applicationItems, "Announcement / WX duplicates", "LogAnnWxDupes", "Log announcement and WX duplicate rejections at WARN level.");
            AddOption(applicationItems, "WWV duplicates", "LogWwvDupes", "Log WWV duplicate rejections at WARN level.");
            AddOption(applicationItems, "WCY duplicates", "LogWcyDupes", "Log WCY duplicate rejections at WARN level.");
            layout.Controls.Add(application, 0, 1); layout.SetColumnSpan(application, 2);

            var peer = Group("Protocol", out TableLayoutPanel peerItems);
            AddOption(peerItems, "ARC6 peers", "LogArc6NodeTraffic", "Capture ARC6 peer traffic.");
            AddOption(peerItems, "PCXX / PC9X peers", "LogPcxxTraffic", "Capture PCXX and PC9X frames on the same peer connections.");
            AddOption(peerItems, "ARC6 clients", "LogArc6ClientTraffic", "Capture ARC6 client traffic.");
            AddOption(peerItems, "AGW/BPQ", "LogAgwBpqTraffic", "Capture AGW/BPQ traffic.");
            layout.Controls.Add(peer, 0, 2);
            var stream = Group("I/O traffic", out TableLayoutPanel streamItems);
            AddOption(streamItems, "Telnet RX (users)", "LogTelnetInboundTraffic", "Capture Telnet traffic received from connected users; excludes RBN feeds.");
            AddOption(streamItems, "Telnet TX (users)", "LogTelnetOutboundTraffic", "Capture ordinary Telnet traffic sent to users. Excludes RBN feeds and streamed -# skimmer spots. Use per-connection capture to diagnose skimmer delivery to one user.");
            AddOption(streamItems, "CW/RTTY RBN feed", "LogRbnCwRttyTraffic", "Capture port 7000 feed I/O and its per-spot application lines.");
            AddOption(streamItems, "FT Modes RBN feed", "LogRbnFtTraffic", "Capture the selected FT Modes feed (port 7001 or 7002) I/O and its per-spot application lines.");
            layout.Controls.Add(stream, 1, 2);

            var status = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Padding = new Padding(3, 8, 3, 8) };
            _protocolStatus.AutoSize = true; _applicationStatus.AutoSize = true;
            status.Controls.Add(_protocolStatus); status.Controls.Add(_applicationStatus);
            layout.Controls.Add(status, 0, 3); layout.SetColumnSpan(status, 2);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, WrapContents = true, Padding = new Padding(14, 4, 14, 10) };
            AddButton(buttons, "Open Log Viewer", () => openViewer());
            // The folder is created first so Explorer opens it even before any log has been
            // written.
            AddButton(buttons, "Open Log Folder", () => { var root = ArcShared.ArcUtils.ServerDataRuntime.LogRoot; Directory.CreateDirectory(root); Process.Start("explorer.exe", "\"" + root + "\""); });
            _locateProtocol.Text = "Locate I/O Log"; _locateProtocol.AutoSize = true;
            // The /select switch opens the folder with the protocol log highlighted; failures go
            // through RunAction like the other buttons.
            _locateProtocol.Click += (sender, e) => RunAction(() => Process.Start("explorer.exe", "/select,\"" + ArcEngine.ArcObjs.ProtocolTrafficLog.FilePath + "\""));
            buttons.Controls.Add(_locateProtocol);
            AddButton(buttons, "Refresh Status", RefreshOptions); var close = AddButton(buttons, "Close", Close);
            CancelButton = close; Controls.Add(layout); Controls.Add(buttons);
            // Caps the wrapping labels at the usable width: a client width of 700 gives 700 - 28 -
            // 25 = 647, and the cap never drops below 300.
            layout.SizeChanged += (sender, e) => { var available = Math.Max(300, layout.ClientSize.Width - layout.Padding.Horizontal - 25); intro.MaximumSize = new System.Drawing.Size(available, 0); _protocolStatus.MaximumSize = new System.Drawing.Size(available, 0); _applicationStatus.MaximumSize = new System.Drawing.Size(available, 0); };
            // Reloading on every activation picks up changes made elsewhere while the dialog was
            // in the background.
            Activated += (sender, e) => RefreshOptions();
            RefreshOptions();
        }

        private static GroupBox Group(string title, out TableLayoutPanel items)
        {
            var group = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Padding = new Padding(10, 18, 10, 8), Margin = new Padding(3, 3, 8, 5) };
            // The caller adds rows to this single-column panel through the out parameter; the
            // group box only frames it.
            items = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1 };
            items.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            group.Controls.Add(items);
            return group;
        }

        private void AddOption(TableLayoutPanel group, string text, string flag, string hint)
        {
            var option = new CheckBox { Text = text, Tag = flag, AutoSize = true, Margin = new Padding(15, 2, 3, 2) };
            new ToolTip().SetToolTip(option, hint);
            option.CheckedChanged += (sender, e) =>
            {
                // Changes made by RefreshOptions or by the restore below are ignored here.
                if (_refreshing) return;
                // Never leave an unsaved option looking active without a durable save.
                var wasChecked = !option.Checked;
                // The flag is set first and then persisted, so a failed save still leaves the new
                // value in memory until the catch restores it.
                try { SetOption(flag, option.Checked); _arc.GetArcServerCfg().SaveDiagnosticLogging(); RefreshStatus(); }
                catch (Exception ex)
                {
                    // A failed restore is only logged; the check box is then set from whatever
                    // value the configuration actually holds.
                    try { SetOption(flag, wasChecked); } catch (Exception restoreEx) { Log.Error("Could not restore logging option " + flag, restoreEx); }
                    // Re-reading the flag, rather than trusting wasChecked, keeps the box matching
                    // the configuration, and raising _refreshing stops this assignment from
                    // re-entering the handler.
                    _refreshing = true; option.Checked = ReadOption(flag); _refreshing = false;
                    Log.Error("Could not save logging option " + flag, ex);
                    MessageBox.Show(this, "Could not save logging option: " + ex.GetBaseException().Message, "Logging Options", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            // Dictionary.Add throws if the same flag is registered twice.
            _options.Add(flag, option); group.Controls.Add(option);
        }

        private bool ReadOption(string flag)
        {
            var cfg = _arc.GetArcServerCfg().AppLog;
            // The flag must match a public bool property of AppLogCfg; with no such property
            // GetProperty returns null and this line throws.
            return (bool)typeof(ArcEngine.ArcServerConfig.AppLogCfg).GetProperty(flag).GetValue(cfg, null);
        }

        private void SetOption(string flag, bool value)
        {
            try
            {
                typeof(ArcEngine.ArCluster).GetMethod(flag).Invoke(_arc, new object[] { value });
            }
            catch (TargetInvocationException exception)
            {
                // Unwrapping the reflection wrapper lets the caller show the method's own error
                // message.
                throw exception.InnerException ?? exception;
            }
        }

        private void ApplicationLevelChanged(object sender, EventArgs e)
        {
            if (_refreshing) return;
            var level = _applicationLevel.SelectedItem as string;
            // A "Custom: ..." entry or an empty selection passes this check no further, so picking
            // the custom entry writes nothing.
            if (level != "WARN" && level != "INFO" && level != "DEBUG") return;
            try
            {
                // The file is saved first; if that throws, no repository is changed live.
                ApplicationLogLevelSettings.Save(ApplicationLogLevelSettings.FilePath, level);
                // Only the engine repository's result decides the message; the other two
                // repositories are changed as well but their results are not checked.
                var engineApplied = ApplicationLogLevelSettings.ApplyLive(LogManager.GetRepository(typeof(ArcEngine.ArCluster).Assembly), level);
                ApplicationLogLevelSettings.ApplyLive(LogManager.GetRepository(typeof(LoggingOptionsWindow).Assembly), level);
                ApplicationLogLevelSettings.ApplyLive(LogManager.GetRepository(typeof(ArcShared.ArcUtils.UtilsVersion).Assembly), level);
                _levelStatus.Text = engineApplied ? "Saved and active now; this installation's ArcServerLog4net.xml is watched for later edits." : "Saved; waiting for log4net to reload the file. Check the status below.";
                RefreshStatus();
            }
            catch (Exception exception)
            {
                Log.Error("Could not save application log minimum", exception);
                MessageBox.Show(this, "Could not save application log minimum: " + exception.GetBaseException().Message, "Logging Options", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Reloading resets the drop-down to the value in the file, undoing the selection
                // that failed.
                RefreshOptions();
            }
        }

        internal void RefreshOptions()
        {
            // With no cluster there is nothing to read, so the controls keep their initial state.
            if (_arc == null) return;
            _refreshing = true;
            try
            {
                foreach(var option in _options) option.Value.Checked = ReadOption(option.Key);
                while (_applicationLevel.Items.Count > 3) _applicationLevel.Items.RemoveAt(3);
                try
                {
                    var saved = ApplicationLogLevelSettings.Read(ApplicationLogLevelSettings.FilePath);
                    // If the file holds "ERROR", "Custom: ERROR" is added and selected; because
                    // _refreshing is set and the handler skips non-standard items, nothing is
                    // written back.
                    if (!_applicationLevel.Items.Contains(saved)) _applicationLevel.Items.Add("Custom: " + saved);
                    _applicationLevel.SelectedItem = _applicationLevel.Items.Contains(saved) ? saved : "Custom: " + saved;
                    _applicationLevel.Enabled = true;
                    _levelStatus.Text = "Saved in this installation's ArcServerLog4net.xml.";
                }
                catch (Exception exception)
                {
                    // An unreadable or non-standard file disables the drop-down, so the user
                    // cannot write a level that Save could not place.
                    _applicationLevel.SelectedIndex = -1; _applicationLevel.Enabled = false;
                    _levelStatus.Text = "Application log minimum unavailable: " + exception.GetBaseException().Message;
                }
            }
            finally { _refreshing = false; }
            // Runs after the finally block, once _refreshing is clear again.
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            _protocolStatus.Text = "Protocol writer: " + ArcEngine.ArcObjs.ProtocolTrafficLog.StatusText;
            var applicationState = LogFilterStatus.Read(LogManager.GetRepository(typeof(ArcEngine.ArCluster).Assembly));
            // The label is chosen by searching for fixed phrases in the status text; if neither
            // phrase appears, the text is shown as it came.
            _applicationStatus.Text = applicationState.Contains("blocked by logging filters")
                ? "ArcServer.log: routine INFO messages are hidden by its configured filter. RBN spot lines follow the RBN switches."
                : (applicationState.Contains("allowed by level filters")
                    ? "ArcServer.log: INFO messages are allowed. RBN spot lines follow the RBN switches."
                    : "ArcServer.log: " + applicationState + ". RBN spot lines follow the RBN switches.");
            // Repaints the label at once instead of waiting for the next paint cycle.
            _applicationStatus.Refresh();
            // The locate button stays disabled until the protocol log file exists.
            _locateProtocol.Enabled = File.Exists(ArcEngine.ArcObjs.ProtocolTrafficLog.FilePath);
        }

        private static Button AddButton(FlowLayoutPanel parent, string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true, Margin = new Padding(3, 3, 8, 3) };
            // Every button goes through RunAction, so an exception from a button is logged and
            // shown instead of escaping the click handler.
            button.Click += (sender, e) => RunAction(action);
            parent.Controls.Add(button);
            return button;
        }

        private static void RunAction(Action action)
        {
            try { action(); }
            catch (Exception exception)
            {
                Log.Error("Logging Options action failed", exception);
                // The message box has no owner because this method is static and has no window to
                // pass.
                MessageBox.Show("Logging action failed: " + exception.Message, "Logging Options", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

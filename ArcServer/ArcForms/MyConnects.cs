/*
 * Three dialogs for connections of a running ArCluster. Each keeps only the connection's Guid and
 * looks the connection up again through GetArcBaseById whenever it needs it. MyConnectsIo polls
 * that lookup once a second and shows the text built by the static Describe. Its checkbox writes
 * the traffic-log flag straight onto the live connection. MyConnectsConfiguration shows the
 * connection's IoCfg in a property grid; a ClientIoCfg is edited as a copy and handed to
 * UpdateClientConnect on OK. ClientConnectCfgEditor edits a copied ClientIoCfg for its caller and
 * checks the host, the port and the feed-policy rules before it closes with OK; its static Copy is
 * the XML round trip that both configuration dialogs use.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using ArcEngine;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcShared;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// Live monitor of one connection: who it is, where it comes from, how long it has been up,
    /// its spot rate and duplicates, refreshed every second. The traffic-log switch of the
    /// connection can be turned on and off here.
    /// </summary>
    internal sealed class MyConnectsIo : Form
    {
        /// <summary>
        /// The cluster and the Guid are kept instead of the connection object, so every tick and
        /// every checkbox change sees the current connection, or null once it has closed.
        /// </summary>
        private readonly ArCluster arc;
        private readonly Guid id;
        private readonly TextBox details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both };
        private readonly CheckBox traffic = new CheckBox { Text = "Log I/O traffic of this connection", AutoSize = true };
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and RefreshDetails can update the
        /// controls directly.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1000 };

        internal MyConnectsIo(ArCluster arc, Guid id)
        {
            this.arc = arc;
            this.id = id;
            var connect = arc.GetArcBaseById(id);
            // If the connection is already gone when the window opens, the title falls back to the
            // Guid.
            Text = "Connection details — " + (connect == null ? id.ToString() : connect.Call);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Size = new Size(560, 420);
            MinimumSize = new Size(380, 260);
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
            var bar = EditorButtonBar.Create(close);
            bar.Controls.Add(traffic);
            Controls.Add(details);
            Controls.Add(bar);
            CancelButton = close;
            ArcShared.Forms.DesktopTypography.Apply(this);
            // This runs after DesktopTypography so the monospace font takes the point size set
            // there; a fixed-width font keeps the padded labels of Describe in one column.
            details.Font = new Font(FontFamily.GenericMonospace, Font.SizeInPoints);
            // The initial state is set before the CheckedChanged handler is attached, so this
            // assignment does not write back to the connection.
            traffic.Checked = connect != null && connect.LogIoTraffic;
            traffic.CheckedChanged += (sender, args) =>
            {
                // The connection is looked up again here; if it has closed in the meantime, the
                // change is dropped without a message.
                var current = arc.GetArcBaseById(id);
                if (current != null) current.LogIoTraffic = traffic.Checked;
            };
            timer.Tick += (sender, args) => RefreshDetails();
            // The first refresh runs when the window is shown, so details appear at once instead
            // of after the first one-second interval.
            Shown += (sender, args) => { RefreshDetails(); timer.Start(); };
            // Disposing the timer on close stops any further ticks against a closed form.
            FormClosed += (sender, args) => timer.Dispose();
        }

        private void RefreshDetails()
        {
            var connect = arc.GetArcBaseById(id);
            // For a closed connection the timer stops and the checkbox is disabled. The last
            // description stays below the notice, and because the timer has stopped, the notice is
            // added only once.
            if (connect == null)
            {
                timer.Stop();
                traffic.Enabled = false;
                details.Text = "This connection has closed.\r\n\r\n" + details.Text;
                return;
            }
            details.Text = Describe(connect);
        }

        /// <summary>Plain-text description of a live connection, as shown in the monitor.</summary>
        internal static string Describe(ArcConnect connect)
        {
            var io = connect.Io;
            var lines = new System.Collections.Generic.List<string>
            {
                "Callsign:      " + connect.Call,
                "Kind:          " + connect.ConnectState,
            };
            // For these user kinds the software version line is left out even when one is known.
            var user = connect.ConnectState == ConnectStateType.TelnetUser || connect.ConnectState == ConnectStateType.ArxClient ||
                connect.ConnectState == ConnectStateType.AgwBpqUser || connect.ConnectState == ConnectStateType.PcxxUser ||
                connect.ConnectState == ConnectStateType.Pc92User;
            if (!user && !string.IsNullOrEmpty(connect.SwVersion)) lines.Add("Software:      " + connect.SwVersion);
            // Empty parts are skipped. With a continent and a state but no country the line reads
            // "continent / state"; with all three empty the Location line is omitted.
            var place = string.Join(" / ", new[] { connect.Cont, connect.Cty, connect.State }.Where(part => !string.IsNullOrEmpty(part)));
            if (place.Length > 0) lines.Add("Location:      " + place);
            // Without an Io session, the description ends after the identity and location lines.
            if (io == null)
            {
                lines.Add("No network session is attached.");
                return string.Join(Environment.NewLine, lines);
            }
            lines.Add("Remote end:    " + io.EndPoint);
            lines.Add("State:         " + (io.IsConnected ? "connected" : "not connected"));
            if (io.IoCfg != null) lines.Add("Configuration: " + io.IoCfg);
            // DateTime.MinValue marks a time that was never recorded, so its line is skipped.
            if (io.ConnectDts != DateTime.MinValue)
            {
                // ConnectDts is treated as UTC. A negative age from clock differences is clamped
                // to zero.
                var age = DateTime.UtcNow - io.ConnectDts;
                if (age < TimeSpan.Zero) age = TimeSpan.Zero;
                // The hh:mm:ss format covers only the part within a day, so whole days are
                // prefixed separately; 1 day, 2 h, 3 min and 4 s shows as "1d 02:03:04".
                lines.Add("Connected:     " + io.ConnectDts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " local (" +
                    (age.Days > 0 ? age.Days + "d " : "") + age.ToString(@"hh\:mm\:ss") + ")");
            }
            if (io.LastSendDts != DateTime.MinValue)
                lines.Add("Last send:     " + io.LastSendDts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " local");
            // The last element is shown as this minute and the last ten elements (or all of them,
            // when there are fewer) as ten minutes. The sum of the whole array is labelled as the
            // last hour.
            var rate = io.DxSpotRate;
            if (rate != null && rate.Length > 0)
            {
                lines.Add("DX spots:      " + rate[rate.Length - 1].ToString("0") + " this minute, " +
                    rate.Skip(Math.Max(0, rate.Length - 10)).Sum().ToString("0") + " in the last 10 minutes, " +
                    rate.Sum().ToString("0") + " in the last hour");
            }
            lines.Add("Duplicates:    " + io.TenMinuteDxDupeCnt + " in the current ten-minute window");
            lines.Add("Traffic log:   " + (connect.LogIoTraffic ? "on" : "off"));
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Settings of one live connection. An outgoing connection is edited on a copy and applied
    /// with OK, which restarts that link; a listener's settings are shown for reference only.
    /// </summary>
    internal sealed class MyConnectsConfiguration : Form
    {
        internal MyConnectsConfiguration(ArCluster arc, Guid id)
        {
            var connect = arc.GetArcBaseById(id);
            var cfg = connect == null || connect.Io == null ? null : connect.Io.IoCfg;
            Text = "Configuration — " + (connect == null ? id.ToString() : connect.Call);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Size = new Size(560, 520);
            MinimumSize = new Size(400, 320);
            var grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Categorized };
            var note = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 44, Padding = new Padding(6) };
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
            // Only an outgoing ClientIoCfg is editable here; every other configuration takes the
            // else branch.
            var client = cfg as ClientIoCfg;
            if (client != null)
            {
                // The grid edits a copy, so the live configuration is unchanged until
                // UpdateClientConnect accepts the draft.
                var draft = ClientConnectCfgEditor.Copy(client);
                grid.SelectedObject = draft;
                note.Text = "Changes apply when you choose OK; the connection restarts with the new settings.";
                var ok = new Button { Text = "OK" };
                ok.Click += (sender, args) =>
                {
                    try
                    {
                        // If this throws, the dialog stays open with the message and keeps the
                        // draft, so the user can correct it and try again.
                        arc.UpdateClientConnect(draft);
                        DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, "Connection configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                Controls.Add(grid);
                Controls.Add(note);
                Controls.Add(EditorButtonBar.Create(ok, close));
                AcceptButton = ok;
            }
            else
            {
                // A listener's ServerIoCfg is shown as a copy, so grid edits never reach the live
                // listener. The grid is disabled only when there is no configuration at all.
                grid.SelectedObject = cfg is ServerIoCfg ? ClientConnectCfgEditor.Copy((ServerIoCfg)cfg) : (object)cfg;
                grid.Enabled = cfg != null;
                note.Text = cfg == null
                    ? "This connection has no stored configuration."
                    : "This session arrived on the listener shown. Listener settings are changed in Setup > Connections > Incoming Listeners.";
                Controls.Add(grid);
                Controls.Add(note);
                Controls.Add(EditorButtonBar.Create(close));
            }
            CancelButton = close;
            ArcShared.Forms.DesktopTypography.Apply(this);
        }
    }

    /// <summary>
    /// Edits an outgoing connection that is configured but not running. ClientCfg takes a copy
    /// in and gives the edited copy back; the caller saves it.
    /// </summary>
    internal sealed class ClientConnectCfgEditor : Form
    {
        private readonly PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Categorized };
        /// <summary>
        /// Holds the copy under edit. It is null until ClientCfg is set, and Problem reports that
        /// case.
        /// </summary>
        private ClientIoCfg edited;

        internal ClientConnectCfgEditor(ArCluster arc)
        {
            Text = "Client Connection";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Size = new Size(560, 520);
            MinimumSize = new Size(400, 320);
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += (sender, args) =>
            {
                // The same rules the engine applies on save are checked here, so a rejected
                // entry keeps the dialog open.
                var problem = Problem(edited, arc);
                if (problem != null)
                {
                    MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(grid);
            Controls.Add(EditorButtonBar.Create(ok, cancel));
            AcceptButton = ok;
            CancelButton = cancel;
            ArcShared.Forms.DesktopTypography.Apply(this);
        }

        internal ClientIoCfg ClientCfg
        {
            get { return edited; }
            // The setter stores a copy, so grid edits never touch the caller's object; the getter
            // returns that same edited copy.
            set { edited = value == null ? null : Copy(value); grid.SelectedObject = edited; }
        }

        private static string Problem(ClientIoCfg cfg, ArCluster arc)
        {
            if (cfg == null) return "No connection is selected.";
            if (string.IsNullOrWhiteSpace(cfg.IpAddress)) return "Enter the host of the remote node or feed.";
            if (cfg.Port < 1 || cfg.Port > 65535) return "Enter a TCP port from 1 to 65535.";
            // The saved client list, minus any entry with the same Id, plus the draft. This lets
            // the policy check see the list as it would be after saving, for a new entry as well
            // as an edited one.
            var list = arc.GetArcServerCfg().IoDevices.Client.List.Where(c => c.Id != cfg.Id).ToList();
            list.Add(cfg);
            try
            {
                // Any exception from the feed-policy check becomes the message shown to the user,
                // and the dialog stays open.
                ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.Validate(list);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return null;
        }

        /// <summary>A copy through the configuration's own XML form, id included.</summary>
        internal static T Copy<T>(T value) where T : class
        {
            // XmlSerializer writes the object to memory and reads it back into a new instance. The
            // stream position is reset to 0 so that deserialization starts at the beginning of the
            // written XML.
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, value);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }
    }
}

/*
 * Runs a small dialog that checks a release channel for a newer build for this process's
 * architecture and, if one is found, offers to download it. Check fetches and parses the channel
 * manifest on a worker thread and compares its version with the installed one. For a newer release
 * it loads the notes and stores the release in offer, and Download acts only on that stored offer.
 * Both methods turn the buttons off while running and return early when the form has been disposed
 * after an await. They share one cancellation source, which closing the form cancels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ArcShared.ArcUtils;
using log4net;

namespace ArcServer
{
    /// <summary>
    /// Checks the chosen update channel for a newer release, shows its notes, and on request
    /// downloads and stages the verified kit (UpdateDelivery). The running program is never
    /// replaced; the kit's setup program does the upgrade.
    /// </summary>
    internal sealed class UpdateCheckWindow : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UpdateCheckWindow));
        private readonly ComboBox channel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        private readonly Button check = new Button { Text = "Check Now", AutoSize = true };
        private readonly Button download = new Button { Text = "Download Update", AutoSize = true, Enabled = false };
        private readonly Label state = new Label { AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
        private readonly TextBox notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Each operation copies its token when it starts; closing the form cancels and disposes
        /// this source.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly string preferencesPath = UpdateChannelPreferences.SettingsPath(ServerDataRuntime.InstallRoot);
        private readonly string architecture = Environment.Is64BitProcess ? "x64" : "x86";
        private readonly Version installed = new Version(UtilsVersion.LongVersion);
        /// <summary>
        /// The newer release found by the last Check, or null. Only Download reads it, and a
        /// channel change clears it.
        /// </summary>
        private UpdateRelease offer;

        internal UpdateCheckWindow()
        {
            Text = "Check for Updates";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Size = new Size(640, 480);
            MinimumSize = new Size(480, 320);
            channel.Items.AddRange(new object[] { "stable", "trial" });
            channel.SelectedItem = UpdateChannelPreferences.Recommended(UpdateChannelPreferences.Load(preferencesPath));
            // SelectionChangeCommitted fires only for a user's choice, so the initial selection
            // above is not saved as an explicit one. Clearing offer stops a release from the
            // previous channel being downloaded.
            channel.SelectionChangeCommitted += (sender, args) =>
            {
                if (!UpdateChannelPreferences.SaveExplicit(preferencesPath, (string)channel.SelectedItem))
                    state.Text = "The channel choice could not be saved.";
                offer = null;
                download.Enabled = false;
            };
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            top.Controls.Add(new Label { Text = "Installed " + installed + " (" + architecture + ").  Channel:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            top.Controls.Add(channel);
            top.Controls.Add(check);
            top.Controls.Add(download);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            bottom.Controls.Add(close);
            bottom.Controls.Add(state);
            CancelButton = close;
            // The Fill control added first sits at the front of the z-order and is docked last, so
            // it takes the space left between the top and bottom panels.
            Controls.Add(notes);
            Controls.Add(top);
            Controls.Add(bottom);
            ArcShared.Forms.DesktopTypography.Apply(this);
            check.Click += async (sender, args) => await Check();
            download.Click += async (sender, args) => await Download();
            FormClosed += (sender, args) => { cancel.Cancel(); cancel.Dispose(); };
        }

        private async Task Check()
        {
            var selected = (string)channel.SelectedItem;
            // Both buttons stay off while checking, so a second check or a download of a stale
            // offer cannot start.
            check.Enabled = download.Enabled = false;
            offer = null;
            state.Text = "Checking the " + selected + " channel...";
            var token = cancel.Token;
            try
            {
                var release = await Task.Run(() =>
                {
                    using (var manifest = new MemoryStream())
                    {
                        UpdateDelivery.Fetch(UpdateDelivery.ManifestUri(selected, architecture), manifest, 65536, token);
                        // The stream is rewound so that Parse reads the manifest from its start.
                        manifest.Position = 0;
                        return UpdateDelivery.Parse(manifest, selected, architecture, DateTime.UtcNow);
                    }
                });
                // The form can be closed while the worker runs, and touching disposed controls
                // after the await would throw.
                if (IsDisposed) return;
                if (selected == "stable") UpdateChannelPreferences.MarkStablePublished(preferencesPath);
                // A release equal to the installed version counts as current: installed 2.1.0 and
                // release 2.1.0 gives the up-to-date message.
                if (release.Version <= installed)
                {
                    state.Text = "Up to date. The latest " + selected + " release is " + release.Version + ".";
                    notes.Text = release.Notes;
                    return;
                }
                state.Text = "Loading release notes...";
                var text = await Task.Run(() => UpdateHistory.LoadNotes(release, installed, token));
                if (IsDisposed) return;
                offer = release;
                notes.Text = text;
                // The size is shown in MiB: 15728640 bytes divided by 1048576 shows as 15.0.
                state.Text = "Version " + release.Version + " is available (" + release.Urgency + ", " + (release.Bytes / 1048576.0).ToString("0.0") + " MiB).";
                download.Enabled = true;
            }
            catch (UpdateChannelNotPublishedException ex)
            {
                state.Text = ex.Message;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Log.Warn("Update check failed.", ex);
                state.Text = "Update check failed: " + ex.GetBaseException().Message;
            }
            finally
            {
                // Check is turned back on for every outcome, while download is turned on only when
                // an offer was set.
                if (!IsDisposed) check.Enabled = true;
            }
        }

        private async Task Download()
        {
            if (offer == null) return;
            // The local copy keeps the release fixed even if a channel change clears offer during
            // the download.
            var release = offer;
            check.Enabled = download.Enabled = false;
            state.Text = "Downloading and verifying version " + release.Version + "...";
            var token = cancel.Token;
            try
            {
                var ready = await Task.Run(() => UpdateDelivery.Download(release, installed, ServerDataRuntime.InstallRoot, token));
                if (IsDisposed) return;
                state.Text = "The verified update kit is ready.";
                MessageBox.Show(this, "The verified update kit for version " + release.Version + " is ready in:\r\n" + ready +
                    "\r\n\r\nRead UPDATE-HANDOFF.txt in that folder, then run its setup program. This server keeps running until the setup program asks it to close.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Log.Warn("Update download failed.", ex);
                state.Text = "Download failed: " + ex.GetBaseException().Message;
                // This is turned back on only after a failure, so the same offer can be retried;
                // after a success the download button stays off.
                if (!IsDisposed) download.Enabled = true;
            }
            finally
            {
                if (!IsDisposed) check.Enabled = true;
            }
        }
    }
}

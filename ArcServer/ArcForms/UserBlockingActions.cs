/*
 * Builds a submenu of sysop policy actions for one user target, either an IP address or a
 * callsign, and runs each action through a shared wrapper. Add normalizes the target once, and
 * every handler works on that normalized string. Describe builds a status report from the
 * cluster's security config, manual holds, security snapshot and rule lookups. The hold, clear and
 * persistent-rule actions show this report before they change anything, and the hold action shows
 * it again afterwards. Every change goes through an ArCluster method, and the results are shown in
 * message boxes.
 */
using ArcEngine;
using ArcServerConfig = ArcEngine.ArcServerConfig;
using ArcEngine.ArcObjs;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ArcServer.ArcForms
{
    // Shared sysop actions for local user policy.
    static class UserBlockingActions
    {
        internal static void Add(ToolStripItemCollection items, Form owner,
            ArCluster cluster, bool ip, string value, Action refresh = null)
        {
            // If NormalizeManualUserTarget throws ArgumentException, Add returns early and adds no
            // submenu, so an invalid target simply gets no blocking menu.
            string target;
            try { target = ArCluster.NormalizeManualUserTarget(ip, value); }
            catch (ArgumentException) { return; }

            ToolStripMenuItem root = new ToolStripMenuItem(
                "Local user blocking: " + target);
            // Viewing changes nothing, so this handler passes no refresh callback, unlike the
            // handlers below.
            root.DropDownItems.Add("View blocking status", null, delegate
            { Execute(owner, delegate { MessageBox.Show(owner, Describe(
                cluster, ip, target), "User blocking status"); }); });
            root.DropDownItems.Add("Set temporary hold...", null, delegate
            { Execute(owner, delegate { SetTemporary(owner, cluster, ip, target); }, refresh); });
            root.DropDownItems.Add("Clear manual hold only...", null, delegate
            { Execute(owner, delegate { ClearTemporary(owner, cluster, ip, target); }, refresh); });
            root.DropDownItems.Add(new ToolStripSeparator());
            // One Persistent method serves both add and remove, chosen by the final bool. The ip
            // flag picks the label here and, inside Persistent, whether IP or callsign rule
            // methods are called.
            root.DropDownItems.Add(ip ? "Add persistent IP rule (users + spots)..." :
                "Add local connection block...", null, delegate
                { Execute(owner, delegate
                  { Persistent(owner, cluster, ip, target, true); }, refresh); });
            root.DropDownItems.Add(ip ? "Remove exact local IP rule..." :
                "Remove local connection block...", null, delegate
                { Execute(owner, delegate
                  { Persistent(owner, cluster, ip, target, false); }, refresh); });
            items.Add(root);
        }

        /// <summary>
        /// Refresh runs only after action returns without throwing. A cancelled dialog or a
        /// declined confirmation returns normally, so refresh still runs. Any exception, including
        /// one from refresh, is swallowed and replaced by this generic warning, so its details are
        /// not shown.
        /// </summary>
        internal static void Execute(Form owner, Action action, Action refresh = null)
        {
            try { action(); if (refresh != null) refresh(); }
            catch (Exception)
            {
                MessageBox.Show(owner, "The requested policy action could not be completed. Check the target, policy files and write permissions; then view the current blocking status.",
                    "User blocking", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A manual hold is found by ordinal string equality on TargetKind ("IP" or "Callsign") and
        /// Target. Only a hold stored under exactly the same target text matches, and if there are
        /// several, only the first one is reported.
        /// </summary>
        static string Describe(ArCluster cluster, bool ip, string target)
        {
            ArcServerConfig.SecurityCfg cfg = cluster.GetArcServerCfg().Security;
            string kind = ip ? "IP" : "Callsign";
            ManualUserHold hold = cluster.GetManualUserHolds().FirstOrDefault(h =>
                h.TargetKind == kind && h.Target == target);
            string text = "Target: " + target + Environment.NewLine +
                (ip ? "Temporary scope: new local Telnet user logins from this exact IP." :
                "Temporary scope: new local Telnet user logins for this base callsign and all numeric SSIDs.") + Environment.NewLine +
                "Temporary mode: " + (ip ? cfg.IpQuarantineMode : cfg.LoginMode).ToString() +
                ". Enforce rejects; Observe records only; Off does not enforce." + Environment.NewLine +
                (hold == null ? "No manual hold is active." :
                    "Manual hold: " + hold.RetrySeconds + " seconds remaining; expires " +
                    hold.ExpiresUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") +
                    "; created by " + hold.CreatedBy + "; reason: " + hold.Reason) + Environment.NewLine;

            // Exclude any manual row we can identify so the final numbers refer
            // to the automatic penalty. Other sources are shown as non-manual.
            SecuritySnapshot snap = cluster.GetSecuritySnapshot();
            string automaticKey = (ip ? "LI:" : "L:") + target;
            var cooldown = snap.Cooldowns.FirstOrDefault(r => r.Source != "Sysop manual hold" && r.Identity == automaticKey);
            // Remaining time is the larger of the two retry values. For example, RetrySeconds 0
            // and ProposedRetrySeconds 120 shows 120.
            if (cooldown != null) text += "Automatic login cooldown: mode=" + cooldown.Mode +
                "; remaining=" + Math.Max(cooldown.RetrySeconds, cooldown.ProposedRetrySeconds) +
                " seconds. Separate from the manual hold." + Environment.NewLine;
            if (ip)
            {
                // Quarantine rows are matched with SameAddress instead of plain string equality,
                // and only the first match is reported.
                var quarantine = snap.Quarantines.FirstOrDefault(r => UserSessionLookup.SameAddress(r.Address, target));
                if (quarantine != null) text += "Automatic IP quarantine/model: mode=" + quarantine.Mode +
                    "; remaining=" + quarantine.RetrySeconds + " seconds." + Environment.NewLine;

                string imported = cluster.GetImportedInboundIpRule(target);
                text += "Imported inbound mode: " + cfg.LegacyInboundIpMode +
                    ". Matched rule: " + (imported ?? "none") + "; unchanged by these actions." + Environment.NewLine;
                string persistent = cluster.GetPersistentUserIpRule(target);
                text += "Persistent manual IP mode: " + cfg.IpBlockMode + ". Matched rule: " +
                    (persistent ?? "none") + "." + Environment.NewLine +
                    "Persistent IP rules affect incoming users AND matching ordinary spots." + Environment.NewLine;

                // Callsigns are de-duplicated ignoring case and then sorted. At most 30 are
                // listed. With 45 distinct callsigns, the first 30 appear, followed by "(45
                // total)".
                var calls = cluster.GetUserSessionHistory().Where(r => UserSessionLookup.SameAddress(r.RemoteAddress, target))
                    .Select(r => r.Callsign).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c).ToArray();
                text += "Callsigns seen on this IP in retained user history: " +
                    (calls.Length == 0 ? "none retained" : string.Join(", ", calls.Take(30))) +
                    (calls.Length > 30 ? " (" + calls.Length + " total)" : "") + "." + Environment.NewLine;
            }
            else
            {
                // For callsign targets, the cluster's own connection-block status text is used as
                // given.
                text += cluster.GetUserConnectionBlockStatus(target) + " Persistent connection-list rules apply independently of Login mode." + Environment.NewLine;
            }
            // This closing notice is appended for both IP and callsign targets.
            return text + "Automatic entries above come from the bounded Security Monitor snapshot; other protections may still apply." + Environment.NewLine +
                "Manual holds keep their original expiry across restarts. Clearing one leaves automatic cooldowns/quarantine unchanged." + Environment.NewLine +
                "These actions do not disconnect existing sessions or block peer connections. Imported/base/broader rules remain independent. History/callsigns do not authenticate a person.";
        }

        /// <summary>
        /// The dialog is disposed by the using block, including on the early return when it is not
        /// confirmed with OK. The hold is set only after OK.
        /// </summary>
        static void SetTemporary(Form owner, ArCluster cluster, bool ip, string target)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "Temporary local user hold"; dialog.Size = new Size(720, 500);
                dialog.MinimumSize = new Size(600, 420); dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ShowInTaskbar = false; dialog.MinimizeBox = dialog.MaximizeBox = false;
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 5 };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // Row 0, the summary, takes all the remaining height, and rows 1 to 4 size to
                // their contents.
                for (int i = 1; i < 5; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                TextBox summary = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical, Text = Describe(cluster, ip, target) + Environment.NewLine +
                    "Setting a hold replaces any manual hold for this target; retries never extend it." };
                FlowLayoutPanel duration = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
                ComboBox presets = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
                presets.Items.AddRange(new object[] { "5 minutes", "15 minutes", "30 minutes", "1 hour", "4 hours", "24 hours" });
                NumericUpDown minutes = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 30, Width = 85 };
                // Each entry in values matches the preset label at the same index, so reordering
                // one list means reordering the other.
                int[] values = new[] { 5, 15, 30, 60, 240, 1440 };
                presets.SelectedIndexChanged += delegate { minutes.Value = values[presets.SelectedIndex]; };
                // The handler is hooked before this line, so selecting index 2 sets minutes to 30.
                // After that the user may edit minutes freely within 1 to 1440, and only the
                // numeric value is used.
                presets.SelectedIndex = 2;
                duration.Controls.Add(new Label { Text = "Duration:", AutoSize = true }); duration.Controls.Add(presets);
                duration.Controls.Add(minutes); duration.Controls.Add(new Label { Text = "minutes (1-1440)", AutoSize = true });
                TextBox reason = new TextBox { Dock = DockStyle.Fill, MaxLength = 256 };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                    FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
                Button ok = new Button { Text = "Set manual hold", AutoSize = true, DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
                layout.Controls.Add(summary, 0, 0); layout.Controls.Add(duration, 0, 1);
                layout.Controls.Add(new Label { Text = "Reason (optional):", AutoSize = true }, 0, 2); layout.Controls.Add(reason, 0, 3);
                // CancelButton makes Escape close the dialog with Cancel, which skips the hold.
                layout.Controls.Add(buttons, 0, 4); dialog.Controls.Add(layout); dialog.CancelButton = cancel;
                ArcShared.Forms.DesktopTypography.Apply(dialog);
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                // Minutes are converted to seconds, so 30 becomes 1800. The reason may be empty
                // and is capped at 256 characters by the text box.
                cluster.SetManualUserHold(ip, target, (int)minutes.Value * 60, reason.Text);
                // Describe is called again after the change so the message shows the hold as the
                // cluster now reports it.
                MessageBox.Show(owner, Describe(cluster, ip, target), "Manual hold set");
            }
        }

        /// <summary>
        /// Nothing changes unless the user confirms. A false result from ClearManualUserHold is
        /// reported as no active hold, not as an error.
        /// </summary>
        static void ClearTemporary(Form owner, ArCluster cluster, bool ip, string target)
        {
            if (!Confirm(owner, "Clear only the manual hold? Automatic penalties remain." +
                Environment.NewLine + Describe(cluster, ip, target))) return;
            bool cleared = cluster.ClearManualUserHold(ip, target);
            MessageBox.Show(owner, cleared ? "Manual hold cleared. Automatic penalties remain." :
                "No manual hold is active for this target.", "Manual hold");
        }

        /// <summary>
        /// The prompt text is picked from the ip and add flags. The string returned by the cluster
        /// method is shown to the user as given.
        /// </summary>
        static void Persistent(Form owner, ArCluster cluster, bool ip, string target, bool add)
        {
            string prompt = ip ? (add ? "Add an exact persistent IP rule for incoming users AND matching ordinary spots?" :
                "Remove only the exact manual IP rule? Broader CIDRs and imported rules remain.") :
                (add ? "Add a persistent local callsign connection block?" :
                "Remove only the local callsign connection block? Downloaded base rules remain.");
            if (!Confirm(owner, prompt + Environment.NewLine + Describe(cluster, ip, target))) return;
            string result = ip ? cluster.SetPersistentUserIpBlock(target, add) : cluster.SetPersistentUserCallBlock(target, add);
            MessageBox.Show(owner, result, "Persistent user rule");
        }

        /// <summary>
        /// Button2, which is No, is the default button, so pressing Enter declines the action.
        /// </summary>
        static bool Confirm(Form owner, string text)
        {
            return MessageBox.Show(owner, text, "Confirm local user policy",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}

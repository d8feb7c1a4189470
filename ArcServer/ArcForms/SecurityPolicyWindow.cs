/*
 * Dialog that edits security policy lists as one grid per tab. One constructor edits a single
 * excluded-networks list and exposes the result through ExcludedSourceNetworks; the other edits
 * four lists and writes them into the given SecurityCfg when Save lists is pressed. Each
 * PolicyPage checks its rows through SecurityPolicyEditor.Preview and shows coverage or errors
 * beside each entry. ValidatedText throws ArgumentException on invalid rows, and the Save handler
 * in Configure turns that into a warning that keeps the dialog open.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using ArcEngine;
using ArcServerConfig = ArcEngine.ArcServerConfig;

namespace ArcServer.ArcForms
{
    internal sealed class SecurityPolicyWindow : Form
    {
        /// <summary>
        /// Assigned only by a successful Save lists, as normalized entries joined with ", ".
        /// </summary>
        internal string ExcludedSourceNetworks { get; private set; }
        internal SecurityPolicyWindow(string exclusions)
        {
            var page = new PolicyPage("Excluded source networks", exclusions, true);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(page);
            Configure("Excluded source networks", tabs,
                "Enter one IPv4 or IPv6 address or CIDR range per row. A matching source bypasses this feed only.\r\n"
                + "Remove all rows to clear this feed's exclusions. Use Setup's Exit button to save the setting.",
                delegate { ExcludedSourceNetworks = page.ValidatedText().Replace("\r\n", ", "); });
        }

        public SecurityPolicyWindow(ArcServerConfig.SecurityCfg cfg, string selectedProperty = null)
        {
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var ips = new PolicyPage("Blocked IPs / CIDRs", cfg.BlockedIps, true);
            var importedIps = new PolicyPage("Imported inbound IPs / CIDRs", cfg.LegacyInboundBlockedIps, true);
            var registered = new PolicyPage("Registered callsigns", cfg.RegisteredCallsigns, false);
            var trusted = new PolicyPage("Trusted callsigns", cfg.TrustedCallsigns, false);
            tabs.TabPages.AddRange(new TabPage[] { ips, importedIps, registered, trusted });
            // selectedProperty names a config property and chooses the starting tab; any other
            // value opens Blocked IPs.
            tabs.SelectedIndex = selectedProperty == "LegacyInboundBlockedIps" ? 1 :
                selectedProperty == "RegisteredCallsigns" ? 2 :
                selectedProperty == "TrustedCallsigns" ? 3 : 0;
            Configure("Security Policy Lists", tabs,
                "IP entries accept IPv4, IPv6 and CIDRs. Imported inbound rules apply to incoming users and peers, independently of manual spot-IP rules.\r\n"
                + "Registered and Trusted users may post without probation; other protections still apply. Callsigns are not authenticated.\r\n"
                + "Save lists applies all lists immediately. Use Setup's Exit button to persist them. Protection modes are unchanged.",
                delegate {
                    // Every page is validated before cfg is touched, so an invalid row on any tab
                    // leaves the configuration as it was.
                    string addresses = ips.ValidatedText(), imported = importedIps.ValidatedText();
                    string reg = registered.ValidatedText(), tr = trusted.ValidatedText();
                    ArcServerConfig.SecurityPolicyEditor.Apply(cfg, addresses, reg, tr);
                    // The imported list goes through neither Apply call and is assigned directly,
                    // after Apply has returned.
                    cfg.LegacyInboundBlockedIps = imported;
                });
        }

        /// <summary>
        /// Shared layout for both constructors. apply runs on Save lists; an ArgumentException
        /// shows a warning and leaves DialogResult unset so the dialog stays open, while other
        /// exceptions propagate.
        /// </summary>
        private void Configure(string title, TabControl tabs, string help, Action apply)
        {
            Text = title;
            Size = new System.Drawing.Size(950, 610);
            MinimumSize = new System.Drawing.Size(700, 450);
            StartPosition = FormStartPosition.CenterParent;
            var label = new Label { Dock = DockStyle.Top, Height = 62, Padding = new Padding(8), Text = help };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var save = new Button { Text = "Save lists", AutoSize = true };
            save.Click += delegate {
                try { apply(); DialogResult = DialogResult.OK; }
                catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            var buttons = EditorButtonBar.Create(save, cancel);
            // The Fill tab control is added first so the docked label and button bar claim their
            // edges and the tabs take the remaining space.
            Controls.Add(tabs); Controls.Add(label); Controls.Add(buttons);
            AcceptButton = save; CancelButton = cancel;
            ArcShared.Forms.DesktopTypography.Apply(this);
            // Fitting waits until Shown so it measures the form after typography has been applied.
            Shown += delegate { SecurityWindowLayout.Fit(this); };
        }

        private sealed class PolicyPage : TabPage
        {
            private readonly bool ip;
            /// <summary>
            /// Column 0 holds the editable entry and column 1 the read-only validation text; the
            /// new-row placeholder lets users append rows.
            /// </summary>
            private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 45, Padding = new Padding(6) };

            public PolicyPage(string title, string text, bool ipRules) : base(title)
            {
                ip = ipRules;
                grid.Columns.Add("Entry", ip ? "IP address / CIDR" : "Callsign");
                grid.Columns.Add("Coverage", "Coverage / validation");
                grid.Columns[1].ReadOnly = true;
                grid.Columns[0].FillWeight = 32;
                grid.Columns[1].FillWeight = 68;
                Controls.Add(grid);
                Controls.Add(status);
                // Starting rows come from Preview of the stored text, so entries appear already
                // normalized.
                foreach (ArcServerConfig.SecurityPolicyRow row in ArcServerConfig.SecurityPolicyEditor.Preview(text, ip).Rows)
                    grid.Rows.Add(row.Entry, row.Coverage);
                // Rows are revalidated after each committed edit and each deletion.
                grid.CellEndEdit += delegate { ValidateRows(); };
                grid.UserDeletedRow += delegate { ValidateRows(); };
                ValidateRows();
            }

            public string ValidatedText()
            {
                // Commits any cell still being edited so that typed text is included in validation
                // and the result.
                grid.EndEdit();
                if (!ValidateRows()) throw new ArgumentException(Text + ": correct the marked rows before saving.");
                // Returns the normalized, deduplicated text from Preview, not the raw grid
                // contents.
                return ArcServerConfig.SecurityPolicyEditor.Preview(RawText(), ip).Text;
            }

            private string RawText()
            {
                // The new-row placeholder is excluded, and an empty cell contributes an empty
                // line.
                return string.Join("\r\n", grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[0].Value)));
            }

            /// <summary>
            /// Each row is previewed on its own; a cell holding several rules, or repeats within
            /// one cell, is rejected. The first row with a given normalized entry shows its
            /// coverage, and later rows with the same entry are marked as duplicates saved once.
            /// When the typed text differs from the normalized entry, a "Saves as" note is added.
            /// </summary>
            private bool ValidateRows()
            {
                bool ok = true;
                // Duplicates are detected across rows using the normalized entry, compared
                // ordinally.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.IsNewRow) continue;
                    // The previous error is cleared before the row is checked again.
                    row.ErrorText = "";
                    try
                    {
                        var preview = ArcServerConfig.SecurityPolicyEditor.Preview(Convert.ToString(row.Cells[0].Value), ip);
                        if (preview.Rows.Length > 1 || preview.DuplicateCount > 0)
                            throw new ArgumentException("Enter one rule per row.");
                        row.Cells[1].Value = preview.Rows.Length == 0 ? "Empty row will be omitted."
                            : (seen.Add(preview.Rows[0].Entry) ? "" : "Duplicate; saved once. ")
                            + preview.Rows[0].Coverage
                            + (Convert.ToString(row.Cells[0].Value).Trim() == preview.Rows[0].Entry ? "" : " Saves as " + preview.Rows[0].Entry);
                    }
                    catch (ArgumentException ex)
                    {
                        row.ErrorText = ex.Message;
                        row.Cells[1].Value = ex.Message;
                        ok = false;
                    }
                }
                // The whole list is previewed only when every row passes; that check can still
                // fail and set ok to false.
                if (ok)
                {
                    try
                    {
                        ArcServerConfig.SecurityPolicyPreview all = ArcServerConfig.SecurityPolicyEditor.Preview(RawText(), ip);
                        status.Text = all.Rows.Length + " distinct entries. " + all.DuplicateCount + " duplicates will be merged. Select rows and press Delete to remove.";
                    }
                    catch (ArgumentException ex)
                    {
                        status.Text = ex.Message;
                        ok = false;
                    }
                }
                else
                    status.Text = "Correct the marked rows. Your existing policy remains unchanged until Save lists.";
                return ok;
            }
        }
    }
}

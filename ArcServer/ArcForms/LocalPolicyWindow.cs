/*
 * A dialog for editing the local additions to each policy list. A drop-down holds the list names,
 * and a tabbed pair of text boxes shows the editable local text and the read-only downloaded base
 * text. The field original holds the local text as it was last read or saved. LeaveCurrent
 * compares it with the editor to decide whether switching lists or closing must first ask before
 * discarding changes. Every edit, import and export runs the text through LocalPolicyFiles.Parse,
 * and the entry count or the parse error appears in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ArcEngine;
using ArcCaches = ArcEngine.ArcCaches;

namespace ArcServer.ArcForms
{
    internal sealed class LocalPolicyWindow : Form
    {
        private readonly ComboBox list = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// The 1 MiB MaxLength matches the size limit that Import checks before it reads a file.
        /// </summary>
        private readonly TextBox local = Editor(false), managed = Editor(true);
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(6) };
        private static TextBox Editor(bool readOnly) { return new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, ReadOnly = readOnly, MaxLength = 1024 * 1024 }; }
        /// <summary>
        /// Null when nothing is loaded or the last read failed, so LeaveCurrent then treats the
        /// editor as unchanged; it is also passed to Save as the prior text.
        /// </summary>
        private string original;
        /// <summary>
        /// The index last accepted by the selection handler, used to restore the drop-down when the
        /// user keeps unsaved changes.
        /// </summary>
        private int currentIndex = -1;
        /// <summary>
        /// Set while the handler itself reverts SelectedIndex, because that assignment raises
        /// SelectedIndexChanged again.
        /// </summary>
        private bool selecting;

        public LocalPolicyWindow()
        {
            Text = "Local Content and Callsign Policies";
            Size = new Size(950, 660);
            MinimumSize = new Size(700, 450);
            StartPosition = FormStartPosition.CenterParent;
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var localTab = new TabPage("Local additions (My*.dat)");
            localTab.Controls.Add(local);
            var managedTab = new TabPage("Downloaded base (read only)");
            managedTab.Controls.Add(managed);
            tabs.TabPages.AddRange(new[] { localTab, managedTab });
            var save = Button("Save local list", Save);
            var import = Button("Import…", Import);
            var export = Button("Export…", Export);
            var close = Button("Close", () => Close());
            var buttons = EditorButtonBar.Create(save, import, export, close);
            Controls.Add(tabs);
            Controls.Add(status);
            Controls.Add(list);
            Controls.Add(buttons);
            foreach (var name in ArcCaches.LocalPolicyFiles.Names) list.Items.Add(name);
            list.SelectedIndexChanged += delegate
            {
                // A nested event caused by the revert below must not prompt a second time or
                // reload the list.
                if (selecting) return;
                if (!LeaveCurrent())
                {
                    selecting = true;
                    list.SelectedIndex = currentIndex;
                    selecting = false;
                    return;
                }
                currentIndex = list.SelectedIndex;
                LoadList();
            };
            // The status preview follows every keystroke, so parse errors show at once.
            local.TextChanged += delegate { Preview(); };
            // Closing is cancelled if the user declines to discard unsaved edits.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!LeaveCurrent()) e.Cancel = true; };
            // This raises SelectedIndexChanged, which loads the first list; original is still null
            // here, so no prompt appears.
            list.SelectedIndex = 0;
            ArcShared.Forms.DesktopTypography.Apply(this);
            Shown += delegate { SecurityWindowLayout.Fit(this); };
        }
        private static Button Button(string text, Action click) { var b = new Button { Text = text, AutoSize = true }; b.Click += delegate { click(); }; return b; }
        private bool LeaveCurrent()
        {
            // Returns true when nothing is loaded, the text is unchanged, or the user answers Yes.
            return original == null || original == local.Text || MessageBox.Show(this, "Discard unsaved local changes?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        /// <summary>
        /// Convert.ToString gives an empty string when no item is selected.
        /// </summary>
        private string NameOfList { get { return Convert.ToString(list.SelectedItem); } }
        private void LoadList()
        {
            try
            {
                // Re-enables the editor in case an earlier failed read disabled it.
                local.Enabled = true;
                // The result of the call with true fills the editable box and becomes the
                // baseline; the call with false fills the read-only base tab.
                original = ArcCaches.LocalPolicyFiles.Read(NameOfList, true);
                local.Text = original;
                managed.Text = ArcCaches.LocalPolicyFiles.Read(NameOfList, false);
                Preview();
            }
            catch (Exception exception)
            {
                // Clearing the baseline stops later list switches from prompting about a list that
                // never loaded.
                original = null;
                local.Enabled = false;
                status.Text = "Unable to read list: " + exception.Message;
            }
        }
        private void Preview()
        {
            try
            {
                // Parse throws ArgumentException for invalid text, and the catch below shows its
                // message in place of the help text.
                var entries = ArcCaches.LocalPolicyFiles.Parse(NameOfList, local.Text);
                status.Text = entries.Length + " distinct local entries. # starts a comment. " +
                    (NameOfList == "BadWord"
                        ? "word:term or phrase:exact phrase match at word boundaries; substring:text matches anywhere. Unprefixed entries retain substring matching. Spaces are significant; no regex. Local additions survive upgrades."
                        : "Literal callsigns, one per line; no wildcard or regex matching.") +
                        "\r\nLocal entries add to the base list. Save commits this list immediately; automatic reload follows. No expiry is implied by comments.";
            }
            catch (ArgumentException exception) { status.Text = exception.Message; }
        }
        private void Save()
        {
            try
            {
                ArcCaches.LocalPolicyFiles.Save(NameOfList, local.Text, original);
                // The baseline moves only after Save returns, so a failed save still counts as
                // unsaved.
                original = local.Text;
                status.Text = "Saved local list. Automatic reload applies it without restarting.";
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        private void Import()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Policy text|*.dat;*.txt|All files|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Checking the length first avoids reading a very large file into memory.
                        if (new FileInfo(dialog.FileName).Length > 1024 * 1024) throw new ArgumentException("Import exceeds 1 MiB.");
                        var value = File.ReadAllText(dialog.FileName);
                        // The parsed result is discarded; the call only validates, so an invalid
                        // file throws and the editor keeps its text.
                        ArcCaches.LocalPolicyFiles.Parse(NameOfList, value);
                        local.Text = value;
                    }
                    catch (Exception exception) { MessageBox.Show(this, exception.Message, Text); }
                }
        }
        private void Export()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { FileName = "My" + NameOfList + ".dat", Filter = "Policy text|*.dat" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The text is validated before it is written, so invalid text never reaches
                    // the export file.
                    try { ArcCaches.LocalPolicyFiles.Parse(NameOfList, local.Text); File.WriteAllText(dialog.FileName, local.Text); }
                    catch (Exception exception) { MessageBox.Show(this, exception.Message, Text); }
                }
        }
    }
}

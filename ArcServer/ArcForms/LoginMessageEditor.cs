/*
 * Edits the plain-text login messages kept in the server's login data folder, and edits plain
 * message strings for listener settings. LoginMessageEditor is the property-grid hook: it picks
 * file or text mode from the property name and opens MessageTextWindow as a modal dialog. In file
 * mode the window loads a LoginMessageDocument, which snapshots the file's bytes, encoding and
 * line-ending style. Saving first checks that the file on disk still matches that snapshot, then
 * replaces it through a temporary file. The dialog returns the chosen filename, or in text mode
 * the edited text, as the new property value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ArcShared;
using ArcUtils = ArcShared.ArcUtils;
using ArcShared.Forms;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// Holds one message file: the bytes read when it was opened, the detected encoding and newline
    /// style, and the decoded text. Save and SaveAs write back in that same encoding and newline
    /// style.
    /// </summary>
    sealed class LoginMessageDocument
    {
        readonly string path;
        readonly byte[] original;
        readonly Encoding encoding;
        readonly string newline;
        internal string Text { get; private set; }

        /// <summary>
        /// Validates the name, then reads the file if it exists. A missing file gives empty text,
        /// no original bytes, BOM-less UTF-8 and CRLF line endings.
        /// </summary>
        internal LoginMessageDocument(string root, string name)
        {
            // Accept only one filename; never follow a text box's path into other server folders.
            if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Choose a filename in the login messages folder, without a directory path.");
            // The extension check ignores case, so "WELCOME.TXT" passes.
            if (!string.Equals(Path.GetExtension(name), ".dat", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Path.GetExtension(name), ".txt", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose a .dat or .txt message file.");
            path = Path.Combine(root, name);
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked message files cannot be edited here.");
            original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // The second argument makes decoding throw on invalid UTF-8 bytes, so a file that is
            // not valid text fails to open rather than being silently altered.
            encoding = new UTF8Encoding(false, true);
            Text = string.Empty;
            if (original != null)
            {
                using (StreamReader reader = new StreamReader(new MemoryStream(original), encoding, true))
                {
                    Text = reader.ReadToEnd();
                    // The reader may switch encoding when it detects a byte order mark, for
                    // example UTF-16, so the encoding it settled on is kept for saving.
                    encoding = reader.CurrentEncoding;
                }
                // Code page 65001 is UTF-8. The rebuilt encoding writes a byte order mark only if
                // the file began with one, so saving keeps the file's original BOM state.
                if (encoding.CodePage == 65001)
                    encoding = new UTF8Encoding(original.Length >= 3 && original[0] == 0xef &&
                        original[1] == 0xbb && original[2] == 0xbf, true);
            }
            // CRLF is chosen when the text already uses CRLF or has no LF at all; only LF-only
            // text keeps "\n". For example "a\nb" gives "\n", while "" gives "\r\n".
            newline = Text.Contains("\r\n") || !Text.Contains("\n") ? "\r\n" : "\n";
        }

        internal void Save(string text)
        {
            byte[] current = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // The file is treated as changed if it appeared, vanished or has different bytes since
            // opening. This stops a save from overwriting edits made elsewhere in the meantime.
            if ((current == null) != (original == null) || (current != null && !current.SequenceEqual(original)))
                throw new IOException("This file changed after it was opened. Close and reopen the editor before saving.");
            // Every line ending is first turned into LF, then into the document's style. With
            // CRLF, "a\r\nb\rc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", newline);
            // The temporary file sits next to the target and gets a unique name, so the write
            // never touches the live file until the move or replace step.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, normalized, encoding);
                // A new file is moved into place. An existing one is swapped with File.Replace,
                // which keeps the previous contents under a uniquely named .bak file.
                if (original == null)
                    File.Move(temporary, path);
                else
                    File.Replace(temporary, path, path + "." + Guid.NewGuid().ToString("N") + ".bak");
            }
            finally
            {
                // When the move or replace has not consumed the temporary file, for example after
                // a failure, it is removed here.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }

        /// <summary>
        /// Runs the normal validation against the new name, then refuses any name that already
        /// exists. Encoding and newline style are copied from the source, so the new file matches
        /// the file being edited.
        /// </summary>
        LoginMessageDocument(string root, string name, LoginMessageDocument source)
            : this(root, name)
        {
            if (original != null)
                throw new IOException("Save As requires a new filename; use Open File to edit an existing message.");
            encoding = source.encoding;
            newline = source.newline;
        }

        internal void SaveAs(string root, string name, string text)
        {
            new LoginMessageDocument(root, name, this).Save(text);
        }
    }
}

namespace ArcServer.ArcForms
{
    /// <summary>Opens the login message editor for login message settings.</summary>
    public sealed class LoginMessageEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// A null context returns the value unchanged. File mode applies to IntroLoginFile and
        /// WelcomeLoginFile. Pre-login mode applies to IntroLoginFile and LoginErrorMsg, and it
        /// limits the macro list. Cancel keeps the old value.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider,
            object value)
        {
            if (context == null)
                return value;
            bool file = context.PropertyDescriptor.Name == "IntroLoginFile" ||
                context.PropertyDescriptor.Name == "WelcomeLoginFile";
            using (MessageTextWindow window = new MessageTextWindow(context.PropertyDescriptor.DisplayName,
                Convert.ToString(value), file, true, context.PropertyDescriptor.Name == "IntroLoginFile" ||
                    context.PropertyDescriptor.Name == "LoginErrorMsg"))
                return window.ShowDialog() == DialogResult.OK ? window.Result : value;
        }
    }
}

namespace ArcServer.ArcForms
{
    sealed class MessageTextWindow : Form
    {
        internal string Result { get; private set; }

        /// <summary>
        /// The whole dialog is built here. Its handlers share the closure state declared below
        /// (document, loading, dirty, loadedName) instead of fields.
        /// </summary>
        public MessageTextWindow(string title, string value, bool file, bool macros,
            bool preLogin = false)
        {
            Text = title + " — Message Editor";
            Font = DesktopTypography.Regular;
            Rectangle working = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The window is 80% of the working area of the screen under the cursor, capped at
            // 1200×850. For a 1920×1040 area that gives 1200×832.
            ClientSize = new Size(Math.Min(1200, (int)(working.Width * 0.8)),
                Math.Min(850, (int)(working.Height * 0.8)));
            MinimumSize = new Size(660, 420);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            Font contentFont = new Font(FontFamily.GenericMonospace, 14f);
            // The monospace font is shared by the ruler and the editor, so it is disposed with the
            // form.
            Disposed += delegate { contentFont.Dispose(); };

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 7, Padding = new Padding(12) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, contentFont.Height + 12));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            Label help = new Label { Dock = DockStyle.Top, AutoSize = true,
                Text = file ? (preLogin ? "Pre-login welcome: shown before callsign login; only node/version/uptime/line-break macros expand. " : "Post-login welcome: shown after successful callsign login; supported user and cluster-data macros expand. ") + "Save writes this shared file immediately, even if Setup is cancelled. A backup is kept; files reload for subsequent logins. Lines starting with # are comments." :
                    "Edit the message as plain text. OK returns the text to the listener settings; Setup must still be saved." };
            Action wrapHelp = delegate {
                // An AutoSize label only wraps when its MaximumSize width is set. Math.Max keeps
                // the width at least 1 when the layout is very narrow.
                help.MaximumSize = new Size(Math.Max(1,
                    layout.ClientSize.Width - layout.Padding.Horizontal - help.Margin.Horizontal), 0);
            };
            layout.SizeChanged += delegate { wrapHelp(); };
            layout.Controls.Add(help);
            wrapHelp();

            FlowLayoutPanel fileBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // In text mode the filename box is read-only and empty, and Open File is disabled.
            TextBox name = new TextBox { Width = 320, Text = file ? value : "", ReadOnly = !file };
            fileBar.Controls.Add(new Label { Text = preLogin ? "Pre-Login Welcome File:" : "Post-Login Welcome File:", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
            fileBar.Controls.Add(name);
            Button open = new Button { Text = "Open File…", AutoSize = true, Enabled = file };
            fileBar.Controls.Add(open);
            layout.Controls.Add(fileBar);

            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Button undo = new Button { Text = "Undo", Width = 60 };
            CheckBox wrap = new CheckBox { Text = "Word wrap", AutoSize = true, Checked = false,
                Padding = new Padding(0, 5, 0, 0) };
            TextBox findText = new TextBox { Width = 130 };
            Button find = new Button { Text = "Find Next", Width = 85 };
            ComboBox macro = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList,
                Enabled = macros };
            macro.Items.AddRange(preLogin ? new object[] { "{NODECALL}", "{ARCVERSION}",
                "{NODEUPTIME}", "{CRLF}" } : new object[] { "{NODECALL}", "{USERCALL}",
                "{USERNAME}", "{ARCVERSION}", "{NODEUPTIME}", "{LATESTWWV}", "{LATESTWCY}", "{CRLF}" });
            macro.SelectedIndex = 0;
            Button insert = new Button { Text = "Insert", Width = 60, Enabled = macros };
            tools.Controls.AddRange(new Control[] { undo, wrap, findText, find, macro, insert });
            layout.Controls.Add(tools);

            FlowLayoutPanel formatting = new FlowLayoutPanel { Dock = DockStyle.Fill,
                WrapContents = true, AutoSize = true };
            NumericUpDown columns = new NumericUpDown { Minimum = 20, Maximum = 160, Value = 79, Width = 60 };
            Button format = new Button { Text = "Insert Box", Width = 95 };
            Button center = new Button { Text = "Center Text", Width = 100 };
            Button wrapTo = new Button { Text = "Wrap to Width", Width = 125 };
            CheckBox reserveBorder = new CheckBox { Text = "Allow for box borders", AutoSize = true, Checked = true };
            Label widthStatus = new Label { AutoSize = true, Padding = new Padding(0, 5, 0, 0) };
            formatting.Controls.AddRange(new Control[] {
                new Label { Text = "Width (columns):", AutoSize = true, Padding = new Padding(0, 5, 0, 0) },
                columns, wrapTo, reserveBorder, format, center, widthStatus });
            formatting.Controls.Add(new Label {
                Text = "Select text to format. Width includes borders. Macro expansion can change alignment or exceed the guide.",
                AutoSize = true });
            layout.Controls.Add(formatting);

            RichTextBox ruler = new RichTextBox { Dock = DockStyle.Fill, Font = contentFont,
                ReadOnly = true, TabStop = false, WordWrap = false, DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.None, BackColor = SystemColors.Control,
                Text = new string('-', 78) + "|" };
            layout.Controls.Add(ruler);

            RichTextBox editor = new RichTextBox { Dock = DockStyle.Fill, Font = contentFont,
                WordWrap = false, AcceptsTab = true, DetectUrls = false };
            layout.Controls.Add(editor);
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            Button ok = new Button { Text = file ? "Save" : "OK" };
            Button saveAs = new Button { Text = "Save As...", Visible = file };
            FlowLayoutPanel buttonBar = EditorButtonBar.Create(ok, saveAs, cancel);
            buttonBar.Dock = DockStyle.Fill;
            layout.Controls.Add(buttonBar);
            CancelButton = cancel;
            LoginMessageDocument document = null;
            bool loading = false;
            bool dirty = false;
            string loadedName = null;
            // The constructor validates and reads the file before any editor state changes, so a
            // failed load leaves the current document and text untouched. loading keeps the text
            // swap from marking the editor dirty. ClearUndo stops Undo from bringing back the
            // previous file's text.
            Action<string> load = delegate (string selected) {
                LoginMessageDocument loaded = new LoginMessageDocument(ArcUtils.ServerDataRuntime.LoginDataRoot, selected);
                loading = true;
                editor.Text = loaded.Text;
                name.Text = selected;
                editor.ClearUndo();
                loading = false;
                dirty = false;
                document = loaded;
                loadedName = selected;
            };
            Action<Exception> error = delegate (Exception ex) {
                MessageBox.Show(this, ex.Message, "Message Editor", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            };
            Action updateWidth = delegate {
                // CRs are stripped and the text is split on LF, then the longest line is measured.
                // For "ab\r\ncde" the result is 3, which is compared with the column count.
                int longest = editor.Text.Replace("\r", "")
                    .Split('\n').Select(line => line.Length).DefaultIfEmpty(0).Max();
                widthStatus.Text = "Longest line: " + longest +
                    (longest > columns.Value ? " — exceeds guide" : " columns");
                widthStatus.ForeColor = longest > columns.Value ? Color.Firebrick : SystemColors.ControlText;
                ruler.Text = new string('-', (int)columns.Value - 1) + "|";
            };
            Action<bool> applyFormat = delegate (bool drawBox) {
                try
                {
                    // Box and centering need a selection. A trailing line break on the selection
                    // is trimmed before formatting and restored afterwards as CRLF, so the next
                    // line is not joined onto the result.
                    if (editor.SelectionLength == 0)
                        throw new ArgumentException("Select the text to format first.");
                    string target = editor.SelectedText, lineBreak = target.EndsWith("\n") ? "\r\n" : "";
                    string formatted = MessageFormatting.Format(target.TrimEnd('\r', '\n'),
                        (int)columns.Value, drawBox);
                    editor.SelectedText = formatted + lineBreak;
                    editor.Focus();
                }
                catch (Exception ex) { error(ex); }
            };
            format.Click += delegate { applyFormat(true); };
            center.Click += delegate { applyFormat(false); };
            // With nothing selected, the whole text is wrapped. "Allow for box borders" takes 4
            // columns off the width, so 79 wraps at 75.
            wrapTo.Click += delegate { try { if (editor.SelectionLength == 0) editor.SelectAll();
                string wrapped = MessageFormatting.Wrap(editor.SelectedText, (int)columns.Value - (reserveBorder.Checked ? 4 : 0));
                editor.SelectedText = wrapped; editor.Focus(); } catch (Exception ex) { error(ex); } };
            columns.ValueChanged += delegate { updateWidth(); };
            // A load failure is reported, but the dialog still opens with an empty editor and no
            // document. A blank filename in file mode also starts empty.
            if (file && !string.IsNullOrWhiteSpace(value))
            {
                try { load(value); } catch (Exception ex) { error(ex); }
            }
            else if (!file)
            {
                editor.Text = value;
            }
            // This handler is attached only after the initial text is in place, so opening the
            // dialog never counts as an unsaved change.
            editor.TextChanged += delegate { if (!loading) dirty = true; updateWidth(); };
            updateWidth();
            undo.Click += delegate { if (editor.CanUndo) editor.Undo(); };
            wrap.CheckedChanged += delegate { editor.WordWrap = wrap.Checked; };
            insert.Click += delegate { editor.SelectedText = Convert.ToString(macro.SelectedItem); editor.Focus(); };
            find.Click += delegate {
                if (findText.Text.Length == 0)
                    return;
                // The search starts just after the current selection. If nothing is found there,
                // it wraps to the start once. A match is left selected by Find.
                int start = editor.SelectionStart + editor.SelectionLength;
                int position = editor.Find(findText.Text, start, RichTextBoxFinds.None);
                if (position < 0 && start > 0)
                    position = editor.Find(findText.Text, 0, RichTextBoxFinds.None);
                if (position >= 0)
                    editor.Focus();
            };
            open.Click += delegate {
                if (dirty && MessageBox.Show(this, "Discard unsaved message changes and open another file?", "Message Editor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    InitialDirectory = ArcUtils.ServerDataRuntime.LoginDataRoot,
                    Filter = "Message files (*.dat;*.txt)|*.dat;*.txt",
                    CheckFileExists = true
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    // The chosen file must sit directly in the login data folder. The folder path
                    // is normalised and its trailing separator trimmed before a case-insensitive
                    // comparison. Only the bare filename is passed on, so the document constructor
                    // checks it again.
                    if (!string.Equals(Path.GetDirectoryName(dialog.FileName),
                        Path.GetFullPath(ArcUtils.ServerDataRuntime.LoginDataRoot).TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        error(new ArgumentException("Select a file from this server's login messages folder."));
                        return;
                    }
                    try { load(Path.GetFileName(dialog.FileName)); }
                    catch (Exception ex) { error(ex); }
                }
            };
            ok.Click += delegate {
                try {
                if (file) {
                    string fileName = name.Text.Trim();
                    // A filename typed over the loaded one may only name a file that does not
                    // exist yet. This stops the editor's text from replacing a file whose contents
                    // were never opened.
                    if (fileName != loadedName) {
                        if (File.Exists(Path.Combine(ArcUtils.ServerDataRuntime.LoginDataRoot, fileName)))
                            throw new IOException("Use Open File to load an existing file before replacing its contents.");
                        document = new LoginMessageDocument(ArcUtils.ServerDataRuntime.LoginDataRoot, fileName);
                    }
                    if (document == null)
                        throw new IOException("Open the message file before saving.");
                    document.Save(editor.Text);
                    // The saved name is passed to InvalidateLoginMessage after the write, and it
                    // becomes the dialog's result.
                    ArcEngine.ArCluster.Instance.InvalidateLoginMessage(fileName);
                    Result = fileName;
                }
                else
                    Result = editor.Text;
                // Clearing dirty before setting DialogResult lets the form close without the
                // discard prompt.
                dirty = false;
                DialogResult = DialogResult.OK;
                } catch (Exception ex) { error(ex); }
            };
            saveAs.Click += delegate {
                SaveFileDialog dialog = new SaveFileDialog
                {
                    InitialDirectory = ArcUtils.ServerDataRuntime.LoginDataRoot,
                    Filter = "Message files (*.txt;*.dat)|*.txt;*.dat|Text files (*.txt)|*.txt|Legacy message files (*.dat)|*.dat",
                    FilterIndex = 1, DefaultExt = "txt", AddExtension = true,
                    OverwritePrompt = true, Title = "Save Message As a New File"
                };
                try
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    // The inner catch reports errors and keeps the dialog open. The outer finally
                    // always disposes the save dialog.
                    try
                    {
                        string root = Path.GetFullPath(ArcUtils.ServerDataRuntime.LoginDataRoot).TrimEnd(Path.DirectorySeparatorChar);
                        if (!string.Equals(Path.GetDirectoryName(dialog.FileName), root, StringComparison.OrdinalIgnoreCase))
                            throw new ArgumentException("Save the message in this server's login messages folder.");
                        string newName = Path.GetFileName(dialog.FileName);
                        // With an open document, SaveAs keeps its encoding and newline style and
                        // refuses existing names. Without one, the existence check must be made
                        // here, because the plain constructor accepts existing files. That new
                        // file gets BOM-less UTF-8 and CRLF.
                        if (document != null)
                            document.SaveAs(root, newName, editor.Text);
                        else
                        {
                            if (File.Exists(dialog.FileName))
                                throw new IOException("Choose a new filename to preserve the existing message.");
                            new LoginMessageDocument(root, newName).Save(editor.Text);
                        }
                        ArcEngine.ArCluster.Instance.InvalidateLoginMessage(newName);
                        Result = newName;
                        dirty = false;
                        DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { error(ex); }
                }
                finally { if (dialog != null) ((IDisposable)dialog).Dispose(); }
            };
            FormClosing += delegate (object sender, FormClosingEventArgs args) {
                // Closing prompts only when there are unsaved edits and the close did not come
                // from a successful save or OK. Answering No cancels the close.
                if (dirty && DialogResult != DialogResult.OK &&
                    MessageBox.Show(this, "Discard unsaved message changes?", "Message Editor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    args.Cancel = true;
            };
        }
    }
}

namespace ArcServer.ArcForms
{
    static class EditorButtonBar
    {
        /// <summary>
        /// Buttons are laid out in the given order, left to right, wrapping when space runs out.
        /// Each one is auto-sized but never smaller than 85×30.
        /// </summary>
        internal static FlowLayoutPanel Create(params Button[] buttons)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, Padding = new Padding(8, 6, 8, 6), Margin = Padding.Empty };
            foreach (Button button in buttons)
            {
                button.AutoSize = true;
                button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                button.MinimumSize = new Size(85, 30);
                bar.Controls.Add(button);
            }
            return bar;
        }
    }
}

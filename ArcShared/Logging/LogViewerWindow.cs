using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ArcShared.ArcUtils;
using ArcShared.Forms;
using log4net;

namespace ArcShared.Logging
{
    /// <summary>
    /// Read-only view of the application and protocol log files. Lines that don't start with a
    /// date belong to the entry above them (stack traces); the Combined view merges both files
    /// by entry time. The newest MaxEntries matching entries are shown.
    /// </summary>
    internal sealed class LogViewerWindow : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int MaxEntries = 5000;
        private const string ProtocolFileName = "ProtocolTraffic.log";
        private static readonly string[] Sources = { "Application", "Protocol", "Combined" };
        private static readonly string[] Levels = { "All", "DEBUG", "INFO", "WARN", "ERROR", "FATAL" };

        private readonly string _logFileName;
        private readonly bool _includeRolledFiles;
        private readonly Func<string> _status;
        private readonly ComboBox _source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        private readonly TextBox _filter = new TextBox { Width = 200 };
        private readonly ComboBox _level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly TextBox _text = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
            ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 9f)
        };
        private readonly ToolStripStatusLabel _footer = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };

        internal LogViewerWindow(string logFileName, bool includeRolledFiles, Func<string> status, string nodeCall, string version)
        {
            // With no name given, the default application log file is used.
            _logFileName = string.IsNullOrEmpty(logFileName) ? "ArcServer.log" : logFileName;
            _includeRolledFiles = includeRolledFiles;
            _status = status;
            Text = "Log Viewer - " + nodeCall + " - " + version;
            Size = new Size(1000, 650);
            MinimumSize = new Size(600, 300);
            StartPosition = FormStartPosition.CenterParent;
            // Lets the form see F5 before the focused control does.
            KeyPreview = true;

            _source.Items.AddRange(Sources);
            _level.Items.AddRange(Levels);
            // Combined is index 2, the same fallback Choose uses for an unknown source name.
            _source.SelectedIndex = 2;
            _level.SelectedIndex = 0;
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            refresh.Click += (sender, e) => Reload();
            _source.SelectedIndexChanged += (sender, e) => Reload();
            _level.SelectedIndexChanged += (sender, e) => Reload();
            _filter.KeyDown += (sender, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                // Stops the Enter key from reaching the text box and sounding the beep.
                e.SuppressKeyPress = true;
                Reload();
            };
            KeyDown += (sender, e) => { if (e.KeyCode == Keys.F5) Reload(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
            bar.Controls.Add(new Label { Text = "Source:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 3, 3) });
            bar.Controls.Add(_source);
            bar.Controls.Add(new Label { Text = "Find:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(9, 7, 3, 3) });
            bar.Controls.Add(_filter);
            bar.Controls.Add(new Label { Text = "Level:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(9, 7, 3, 3) });
            bar.Controls.Add(_level);
            bar.Controls.Add(refresh);
            var footer = new StatusStrip();
            footer.Items.Add(_footer);

            // Fill must be added first. Docking runs from the last-added control back, so the bar
            // and footer take their edges before the text box fills the rest.
            Controls.Add(_text);
            Controls.Add(bar);
            Controls.Add(footer);
            DesktopTypography.Apply(this);
            // Set again after Apply, so the log text keeps a monospace font whatever Apply sets.
            _text.Font = new Font(FontFamily.GenericMonospace, 9f);
        }

        /// <summary>Sets the source, find text and level, then reads the files again.</summary>
        internal void Choose(string source, string filter, string minimumLevel)
        {
            var sourceIndex = Array.FindIndex(Sources, s => string.Equals(s, source, StringComparison.OrdinalIgnoreCase));
            var levelIndex = Array.FindIndex(Levels, l => string.Equals(l, minimumLevel, StringComparison.OrdinalIgnoreCase));
            _filter.Text = filter ?? string.Empty;
            _source.SelectedIndex = sourceIndex < 0 ? 2 : sourceIndex;
            _level.SelectedIndex = levelIndex < 0 ? 0 : levelIndex;
            Reload();
        }

        private void Reload()
        {
            var files = new List<string>();
            var source = (string)_source.SelectedItem;
            // Application and Combined read the application log; Protocol and Combined read the
            // protocol log.
            if (source != "Protocol") files.AddRange(Files(_logFileName));
            if (source != "Application") files.AddRange(Files(ProtocolFileName));

            var entries = new List<string>();
            var problems = new List<string>();
            foreach (var file in files)
            {
                // A file that cannot be read is named in the footer, and the other files are still
                // shown.
                try { entries.AddRange(ReadEntries(file)); }
                catch (Exception ex) { problems.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
            // Combined view: entries in time order; the sort is stable, so entries of one second
            // keep their file order.
            if (source == "Combined") entries = entries.OrderBy(TimeKey, StringComparer.Ordinal).ToList();

            var find = _filter.Text;
            // Index 0 is "All". Any higher index keeps entries at or above that level, and entries
            // with no level word are then hidden.
            var minimum = Array.IndexOf(Levels, (string)_level.SelectedItem);
            var shown = entries.Where(e => (find.Length == 0 || e.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                                           && (minimum <= 0 || LevelOf(e) >= minimum)).ToList();
            // Entries are oldest first, so skipping from the front keeps the newest. For example,
            // 5200 matches show the last 5000.
            if (shown.Count > MaxEntries) shown = shown.Skip(shown.Count - MaxEntries).ToList();

            _text.Text = string.Join(Environment.NewLine, shown);
            // The caret goes to the start of the last line so ScrollToCaret shows the end of the
            // log.
            _text.SelectionStart = _text.Text.LastIndexOf('\n') + 1;
            _text.ScrollToCaret();

            var footer = new StringBuilder();
            footer.Append(shown.Count + " of " + entries.Count + " entries");
            if (files.Count == 0) footer.Append(" | no log file found in " + ServerDataRuntime.LogRoot);
            if (problems.Count > 0) footer.Append(" | " + string.Join("; ", problems));
            if (_status != null)
            {
                // A failing status callback is only logged at debug level, so the viewer still
                // fills its footer.
                try { footer.Append(" | " + _status()); }
                catch (Exception ex) { Log.Debug("Log status unavailable: " + ex.Message); }
            }
            _footer.Text = footer.ToString();
        }

        /// <summary>
        /// Existing files for one log name, oldest first: the rolled copies (name.N ... name.1)
        /// when asked for, then the current file.
        /// </summary>
        private List<string> Files(string name)
        {
            var files = new List<string>();
            var current = Path.Combine(ServerDataRuntime.LogRoot, name);
            if (_includeRolledFiles)
            {
                var rolled = new List<KeyValuePair<int, string>>();
                var directory = Path.GetDirectoryName(current);
                if (Directory.Exists(directory))
                    foreach (var path in Directory.GetFiles(directory, name + ".*"))
                    {
                        int number;
                        var file = Path.GetFileName(path);
                        // Only a whole-number suffix counts as a rolled copy, so "ArcServer.log.3"
                        // is copy 3 and other extensions are ignored.
                        if (file.Length > name.Length + 1 && int.TryParse(file.Substring(name.Length + 1), out number))
                            rolled.Add(new KeyValuePair<int, string>(number, path));
                    }
                // Higher numbers are older copies, so descending order gives oldest first, with
                // the current file added last.
                files.AddRange(rolled.OrderByDescending(r => r.Key).Select(r => r.Value));
            }
            if (File.Exists(current)) files.Add(current);
            return files;
        }

        private static List<string> ReadEntries(string path)
        {
            var entries = new List<string>();
            // Sharing ReadWrite and Delete lets the logger keep writing to, renaming or removing
            // the file while it is open here.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                StringBuilder entry = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // An empty line, or one not starting with a digit, continues the previous
                    // entry. A line that comes before any entry starts one of its own.
                    if (entry != null && (line.Length == 0 || !char.IsDigit(line[0])))
                    {
                        entry.Append(Environment.NewLine).Append(line);
                        continue;
                    }
                    if (entry != null) entries.Add(entry.ToString());
                    entry = new StringBuilder(line);
                }
                if (entry != null) entries.Add(entry.ToString());
            }
            return entries;
        }

        private static string TimeKey(string entry)
        {
            // "yyyy-MM-dd HH:mm:ss" with either a space or a T between date and time.
            var key = entry.Length >= 19 ? entry.Substring(0, 19) : entry;
            // "T" is replaced so both date-time forms sort together. An entry shorter than 19
            // characters is keyed by its whole text.
            return key.Replace('T', ' ');
        }

        private static int LevelOf(string entry)
        {
            // Only the first line is searched, so a level word inside a stack trace does not
            // count.
            var end = entry.IndexOf('\n');
            var first = end < 0 ? entry : entry.Substring(0, end);
            // Searched from FATAL down, so the highest level word wins. The word must stand
            // between spaces, and 0 is returned when none is found.
            for (var level = Levels.Length - 1; level > 0; level--)
                if (first.IndexOf(" " + Levels[level] + " ", StringComparison.Ordinal) >= 0) return level;
            return 0;
        }
    }
}

/*
 * Polls the supplied reader every two seconds for per-connection DX spot rate series and shows
 * them as a line chart with a checkable legend beside it. RefreshData rebuilds _rows and the
 * legend in the same order, so a legend index and a _rows index always refer to the same
 * connection. Paint, hover and legend drawing then read _rows together with _visible, which keeps
 * each connection's shown or hidden choice across refreshes. The first refresh runs when the form
 * is shown, and the timer stops when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ArcInterfaces.Spots;
using ArcShared.Forms;

namespace ArcServer.ArcForms;

public class DxSpotRateGraph : Form
{
    /// <summary>
    /// The plot is added first and the title last, so the other docked controls claim their edges
    /// and the plot's Fill takes what remains.
    /// </summary>
    internal DxSpotRateGraph(Func<List<DxSpotRate>> read)
    {
        InitializeComponent();
        DesktopTypography.Apply(this);
        _read = read;
        _tip = new ToolTip(components);

        var t = new Label { Text = "DX spot activity", Dock = DockStyle.Top, Height = 42, Padding = new Padding(16, 10, 0, 0), Font = new Font(Font.FontFamily, 15, FontStyle.Bold) };
        var h = new Label { Text = "Received spot activity before duplicate and later validation checks. Last 60 minute buckets; current minute is incomplete.", Dock = DockStyle.Top, Height = 36, Padding = new Padding(16, 4, 16, 0) };
        var right = new Panel { Dock = DockStyle.Right, Width = 310, Padding = new Padding(8) };
        _users.Text = "Include incoming users";
        _users.Dock = DockStyle.Top;
        _users.Height = 30;
        _users.CheckedChanged += (_, _) => RefreshData();
        _legend.Dock = DockStyle.Fill;
        _legend.BorderStyle = BorderStyle.None;
        _legend.HorizontalScrollbar = true;
        _legend.IntegralHeight = false;
        _legend.DrawMode = DrawMode.OwnerDrawFixed;
        _legend.ItemHeight = 66;
        _legend.DrawItem += DrawLegend;
        // While a refresh is rebuilding the legend, the guard stops the replayed check states from
        // being written back into _visible.
        _legend.ItemCheck += (sender, e) => { if (!_refreshing) { _visible[_rows[e.Index].ConnectionId] = e.NewValue == CheckState.Checked; _plot.Invalidate(); } };
        // The tooltip is only set again when its text changes, so it is not reset on every mouse
        // move.
        _legend.MouseMove += (_, e) => { int index = _legend.IndexFromPoint(e.Location); string next = index < 0 ? "" : _rows[index].Call + " | " + _rows[index].Description + " | " + _rows[index].Endpoint; if (_tip.GetToolTip(_legend) != next) _tip.SetToolTip(_legend, next); };
        right.Controls.Add(_legend);
        right.Controls.Add(_users);
        _plot.Dock = DockStyle.Fill;
        _plot.Paint += PaintChart;
        _plot.MouseMove += HoverChart;
        _plot.MouseLeave += (_, _) => _tip.Hide(_plot);
        _status.Dock = DockStyle.Bottom;
        _status.Height = 30;
        _status.Padding = new Padding(16, 6, 0, 0);
        Controls.Add(_plot);
        Controls.Add(right);
        Controls.Add(_status);
        Controls.Add(h);
        Controls.Add(t);

        BackColor = Color.White;
        _legend.BackColor = Color.White;
        var timer = new Timer(components) { Interval = 2000 };
        timer.Tick += (_, _) => RefreshData();
        Shown += (_, _) =>
        {
            RefreshData();
            timer.Start();
        };
        FormClosed += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Rows are sorted by call ignoring case, then by connection id, so the legend order stays
    /// stable between refreshes. A connection seen for the first time starts visible. User rows are
    /// left out of the legend while the checkbox is clear, but their visibility entry is kept.
    /// </summary>
    private void RefreshData()
    {
        var fresh = _read();
        fresh.Sort((a, b) =>
        {
            var byCall = string.Compare(a.Call, b.Call, StringComparison.OrdinalIgnoreCase);
            return byCall == 0 ? string.CompareOrdinal(a.ConnectionId, b.ConnectionId) : byCall;
        });
        var ids = new HashSet<string>();
        // The flag must be set before SetItemChecked runs below, because that call raises
        // ItemCheck.
        _refreshing = true;
        _legend.BeginUpdate();
        try
        {
            _rows.Clear();
            _legend.Items.Clear();
            // ConnectionList stores checks by item index, so the old indexes have to be cleared
            // together with the items.
            _legend.ClearChecks();
            foreach (var row in fresh)
            {
                ids.Add(row.ConnectionId);
                if (!_visible.ContainsKey(row.ConnectionId)) _visible.Add(row.ConnectionId, true);
                if (!row.IsUser || _users.Checked)
                {
                    _rows.Add(row);
                    _legend.Items.Add(row.Call);
                    _legend.SetItemChecked(_legend.Items.Count - 1, _visible[row.ConnectionId]);
                }
            }
            // The keys are copied first because the dictionary cannot be changed while it is being
            // enumerated. Entries for connections the reader no longer returns are dropped.
            foreach (var key in new List<string>(_visible.Keys)) if (!ids.Contains(key)) _visible.Remove(key);
        }
        finally
        {
            _legend.EndUpdate();
            _refreshing = false;
        }
        _status.Text = _rows.Count + " connections | Refreshes every 2 seconds | Updated " + DateTime.Now.ToString("HH:mm:ss");
        _plot.Invalidate();
    }

    /// <summary>
    /// Hashes the connection id with 32-bit FNV-1a (the uint math wraps) and picks from the
    /// six-colour palette. A series therefore keeps its colour when its position changes, although
    /// two connections can share a colour.
    /// </summary>
    private Color SeriesColor(int i)
    {
        var hash = 2166136261u;
        foreach (var ch in _rows[i].ConnectionId) hash = (hash ^ ch) * 16777619u;
        return Colors[hash % (uint)Colors.Length];
    }

    private void DrawLegend(object sender, DrawItemEventArgs e)
    {
        // A DrawItem index of -1, or one left over from a previous row list, is ignored.
        if (e.Index < 0 || e.Index >= _rows.Count) return;
        e.DrawBackground();
        var row = _rows[e.Index];
        // The box is drawn from _visible, not from the list's own check set.
        ControlPaint.DrawCheckBox(e.Graphics, e.Bounds.X + 2, e.Bounds.Y + 7, 13, 13, _visible[row.ConnectionId] ? ButtonState.Checked : ButtonState.Normal);
        using (var pen = new Pen(SeriesColor(e.Index), 3))
            e.Graphics.DrawLine(pen, e.Bounds.X + 23, e.Bounds.Y + 14, e.Bounds.X + 41, e.Bounds.Y + 14);
        TextRenderer.DrawText(e.Graphics, row.Call, Font, new Point(e.Bounds.X + 48, e.Bounds.Y + 4), e.ForeColor);
        TextRenderer.DrawText(e.Graphics, row.Description, Font, new Rectangle(e.Bounds.X + 23, e.Bounds.Y + 25, e.Bounds.Width - 25, 20), e.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        TextRenderer.DrawText(e.Graphics, row.Endpoint ?? "", Font, new Rectangle(e.Bounds.X + 23, e.Bounds.Y + 44, e.Bounds.Width - 25, 20), e.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        e.DrawFocusRectangle();
    }

    /// <summary>
    /// Margins are 64 left for the value labels, 32 top for the caption, 26 right, and 56 bottom
    /// for the minute labels and footnote. Math.Max keeps the size at least 1 when the control is
    /// tiny.
    /// </summary>
    private RectangleF PlotArea() => new RectangleF(64, 32, Math.Max(1, _plot.Width - 90), Math.Max(1, _plot.Height - 88));

    /// <summary>
    /// Rounds the largest visible value up at its leading digit. For example, 37 gives order 10 and
    /// ceil(3.7) = 4, so 40; 137 gives 200. Starting at 1 keeps an all-zero chart scaled to 1 and
    /// the logarithm non-negative.
    /// </summary>
    private double Ceiling()
    {
        double max = 1;
        foreach (var row in _rows) if (_visible[row.ConnectionId]) foreach (var v in row.DxRate) max = Math.Max(max, v);
        var order = Math.Pow(10, Math.Floor(Math.Log10(max)));
        return Math.Ceiling(max / order) * order;
    }

    private void PaintChart(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var area = PlotArea();
        var max = Ceiling();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(Color.FromArgb(248, 250, 252))) g.FillRectangle(fill, area);
        using (var grid = new Pen(Color.FromArgb(226, 232, 240)))
        using (var text = new SolidBrush(Color.FromArgb(71, 85, 105)))
        {
            g.DrawString("Spots / minute", Font, text, area.Left, 8);
            for (var i = 0; i <= 4; i++)
            {
                // Five grid lines mark 0, 1/4, 1/2, 3/4 and all of the ceiling.
                var y = area.Bottom - area.Height * i / 4;
                g.DrawLine(grid, area.Left, y, area.Right, y);
                g.DrawString((max * i / 4).ToString("0.##"), Font, text, 4, y - 8);
            }
            int[] labels = { 59, 45, 30, 15, 0 };
            for (var l = 0; l < 5; l++)
            {
                // The bucket from m minutes ago sits m/59 of the width left of the right edge,
                // which matches the point placement below.
                var x = area.Right - area.Width * labels[l] / 59f;
                g.DrawLine(grid, x, area.Top, x, area.Bottom);
                g.DrawString(labels[l] == 0 ? "Now*" : "-" + labels[l] + "m", Font, text, x - 16, area.Bottom + 10);
            }
            g.DrawString("* Current minute: partial count", Font, text, area.Left, area.Bottom + 32);
        }

        // Clipping keeps the series inside the plot area. The saved state is restored so the empty
        // message is not clipped.
        var saved = g.Save();
        g.SetClip(area);
        for (var r = 0; r < _rows.Count; r++)
        {
            var row = _rows[r];
            if (!_visible[row.ConnectionId]) continue;
            // Index 0 is the oldest bucket at the left edge and index 59 the newest at the right.
            // At least two points are needed to draw a segment, and negative values are clamped to
            // the baseline.
            var count = Math.Min(60, row.DxRate.Length);
            if (count < 2) continue;
            var points = new PointF[count];
            for (var i = 0; i < count; i++) points[i] = new PointF(area.Left + area.Width * i / 59f, area.Bottom - (float)(Math.Max(0, row.DxRate[i]) / max) * area.Height);
            using (var pen = new Pen(SeriesColor(r), 2))
            {
                // The completed minutes are joined with a solid line. The last segment into the
                // partial current minute is drawn dashed, and DrawLines needs at least two points,
                // hence count > 2.
                if (count > 2) g.DrawLines(pen, new List<PointF>(points).GetRange(0, count - 1).ToArray());
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                g.DrawLine(pen, points[count - 2], points[count - 1]);
            }
        }
        g.Restore(saved);

        // The message is drawn after the clip is restored.
        if (_rows.Count == 0) TextRenderer.DrawText(g, "No connections to display. Waiting for spot sources...", Font, Rectangle.Round(area), Color.SlateGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    private void HoverChart(object sender, MouseEventArgs e)
    {
        var area = PlotArea();
        if (!area.Contains(e.Location)) { _tip.Hide(_plot); return; }
        // Snaps the pointer to the nearest bucket. A pointer a quarter of the way across gives
        // round(14.75) = 15, shown as 44 minutes ago.
        var slot = Math.Max(0, Math.Min(59, (int)Math.Round((e.X - area.Left) / area.Width * 59)));
        var max = Ceiling();
        double best = double.MaxValue;
        DxSpotRate bestRow = null;
        foreach (var row in _rows)
        {
            if (!_visible[row.ConnectionId] || row.DxRate.Length <= slot) continue;
            // The visible series whose value at that bucket lies closest vertically to the pointer
            // is picked for the tooltip.
            var y = area.Bottom - row.DxRate[slot] / max * area.Height;
            var distance = Math.Abs(e.Y - y);
            if (distance < best) { best = distance; bestRow = row; }
        }
        // Slot 59 is the current, incomplete minute.
        var text = bestRow == null ? "" : bestRow.Call + " | " + bestRow.Description + " | " + bestRow.Endpoint + "\n" + (slot == 59 ? "Current minute (partial)" : (59 - slot) + " minutes ago") + ": " + bestRow.DxRate[slot].ToString("N0") + " spots";
        if (_tip.GetToolTip(_plot) != text) _tip.SetToolTip(_plot, text);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1080, 600);
        MinimumSize = new Size(780, 440);
        Font = new Font("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterParent;
        Text = "DX Spot Rate";
    }

    /// <summary>
    /// A ListBox that keeps its own set of checked indexes. It raises ItemCheck before storing the
    /// change, so handlers still see the old state, and a NewValue changed by a handler is what
    /// gets stored.
    /// </summary>
    private sealed class ConnectionList : ListBox
    {
        public event ItemCheckEventHandler ItemCheck;
        internal void ClearChecks() { _checked.Clear(); }
        public bool GetItemChecked(int index) { return _checked.Contains(index); }
        public void SetItemChecked(int index, bool value)
        {
            var args = new ItemCheckEventArgs(index, value ? CheckState.Checked : CheckState.Unchecked, GetItemChecked(index) ? CheckState.Checked : CheckState.Unchecked);
            if (ItemCheck != null) ItemCheck(this, args);
            if (args.NewValue == CheckState.Checked) _checked.Add(index); else _checked.Remove(index);
            this.Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var index = IndexFromPoint(e.Location);
            // A left click toggles the item under the pointer.
            if (e.Button == MouseButtons.Left && index >= 0) SetItemChecked(index, !GetItemChecked(index));
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space toggles the selected item and marks the key as handled.
            if (e.KeyCode == Keys.Space && SelectedIndex >= 0)
            {
                SetItemChecked(SelectedIndex, !GetItemChecked(SelectedIndex));
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
        private readonly HashSet<int> _checked = new HashSet<int>();
    }
    private sealed class Plot : Control
    {
        internal Plot()
        {
            // Double buffering avoids flicker on the two-second repaints, and ResizeRedraw
            // repaints the whole chart when its size changes.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }

    private readonly Func<List<DxSpotRate>> _read;
    private readonly List<DxSpotRate> _rows = new List<DxSpotRate>();
    private System.ComponentModel.IContainer components = null;
    /// <summary>
    /// Keyed by connection id rather than row index, so a hidden series stays hidden when the sort
    /// order or the row set changes.
    /// </summary>
    private readonly Dictionary<string,bool> _visible=new Dictionary<string,bool>();
    private readonly ConnectionList _legend=new ConnectionList();
    private readonly CheckBox _users=new CheckBox();
    private readonly Label _status=new Label();
    private readonly ToolTip _tip;
    private readonly Plot _plot=new Plot();
    private bool _refreshing;
    /// <summary>
    /// Palette indexed by SeriesColor through the connection-id hash.
    /// </summary>
    private static readonly Color[] Colors = { Color.FromArgb(37, 99, 235), Color.FromArgb(13, 148, 136), Color.FromArgb(217, 119, 6), Color.FromArgb(147, 51, 234), Color.FromArgb(225, 29, 72), Color.FromArgb(71, 85, 105) };
}

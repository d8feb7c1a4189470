// Stand-in for the DockPanelSuite visual theme packages (ThemeVS2005/2012/2013/2015), which are
// not served. DockPanelSuite 3.1.1 itself holds only the abstract ThemeBase and a private
// placeholder theme that DockContent.Show refuses, so a DockPanel cannot show any content without
// a theme. This is the plainest working one: system colours, captions with an auto-hide pin and
// a close button, tab strips, auto-hide strips and resizable splitters. Docking by dragging is
// not drawn (the indicators and outline stay hidden); set DockPanel.AllowEndUserDocking = false
// with it, as DockPanelSuite does on Mono anyway.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace DockPanelTheme
{
    public sealed class PlainDockTheme : ThemeBase
    {
        public PlainDockTheme()
        {
            Measures.SplitterSize = 4;
            Measures.AutoHideSplitterSize = 4;
            var factories = new Factories();
            Extender.AutoHideStripFactory = factories;
            Extender.AutoHideWindowFactory = factories;
            Extender.WindowSplitterControlFactory = factories;
            Extender.DockWindowFactory = factories;
            Extender.DockPaneSplitterControlFactory = factories;
            Extender.DockPaneCaptionFactory = factories;
            Extender.DockPaneStripFactory = factories;
            Extender.DockIndicatorFactory = factories;
            Extender.DockOutlineFactory = factories;
            Extender.PaneIndicatorFactory = factories;
            Extender.PanelIndicatorFactory = factories;
        }

        internal static string TextOf(IDockContent content)
        {
            return content == null ? string.Empty : (content.DockHandler.TabText ?? string.Empty);
        }

        internal static Icon IconOf(IDockContent content)
        {
            var form = content == null ? null : content.DockHandler.Form;
            return form == null || !form.ShowIcon ? null : form.Icon;
        }

        private sealed class Factories :
            DockPanelExtender.IAutoHideStripFactory,
            DockPanelExtender.IAutoHideWindowFactory,
            DockPanelExtender.IWindowSplitterControlFactory,
            DockPanelExtender.IDockWindowFactory,
            DockPanelExtender.IDockPaneSplitterControlFactory,
            DockPanelExtender.IDockPaneCaptionFactory,
            DockPanelExtender.IDockPaneStripFactory,
            DockPanelExtender.IDockIndicatorFactory,
            DockPanelExtender.IDockOutlineFactory,
            DockPanelExtender.IPaneIndicatorFactory,
            DockPanelExtender.IPanelIndicatorFactory
        {
            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) { return new PlainAutoHideStrip(panel); }

            public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) { return new PlainAutoHideWindow(panel); }

            public SplitterBase CreateSplitterControl(ISplitterHost host)
            {
                var autoHide = host as DockPanel.AutoHideWindowControl;
                return autoHide != null ? PlainAutoHideWindow.CreateSplitter(autoHide) : new PlainWindowSplitter(host);
            }

            public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState) { return new PlainDockWindow(dockPanel, dockState); }

            public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) { return new DockPane.SplitterControlBase(pane); }

            public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) { return new PlainPaneCaption(pane); }

            public DockPaneStripBase CreateDockPaneStrip(DockPane pane) { return new PlainPaneStrip(pane); }

            public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler dockDragHandler) { return new DockPanel.DockDragHandler.DockIndicator(dockDragHandler); }

            public DockOutlineBase CreateDockOutline() { return new HiddenOutline(); }

            public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) { return new HiddenIndicator(); }

            public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) { return new HiddenIndicator(); }
        }
    }

    internal sealed class PlainDockWindow : DockWindow
    {
        internal PlainDockWindow(DockPanel dockPanel, DockState dockState) : base(dockPanel, dockState)
        {
        }
    }

    /// <summary>The splitter between a dock window and the document area; dragging resizes it.</summary>
    internal sealed class PlainWindowSplitter : SplitterBase
    {
        private readonly ISplitterHost host;

        internal PlainWindowSplitter(ISplitterHost host)
        {
            this.host = host;
            BackColor = SystemColors.ControlDark;
        }

        protected override int SplitterSize
        {
            get { return host.IsDockWindow ? host.DockPanel.Theme.Measures.SplitterSize : host.DockPanel.Theme.Measures.AutoHideSplitterSize; }
        }

        protected override void StartDrag()
        {
            var source = host as ISplitterDragSource;
            var control = host as Control;
            if (source != null && control != null)
                host.DockPanel.BeginDrag(source, control.RectangleToScreen(Bounds));
        }
    }

    internal sealed class PlainAutoHideWindow : DockPanel.AutoHideWindowControl
    {
        internal PlainAutoHideWindow(DockPanel dockPanel) : base(dockPanel)
        {
        }

        /// <summary>
        /// Places the splitter on the inner edge and the active pane in the displaying rectangle;
        /// the other panes of this side wait outside the visible area.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            switch (DockState)
            {
                case DockState.DockLeftAutoHide:
                    Padding = new Padding(0, 0, 2, 0);
                    m_splitter.Dock = DockStyle.Right;
                    break;
                case DockState.DockRightAutoHide:
                    Padding = new Padding(2, 0, 0, 0);
                    m_splitter.Dock = DockStyle.Left;
                    break;
                case DockState.DockTopAutoHide:
                    Padding = new Padding(0, 0, 0, 2);
                    m_splitter.Dock = DockStyle.Bottom;
                    break;
                case DockState.DockBottomAutoHide:
                    Padding = new Padding(0, 2, 0, 0);
                    m_splitter.Dock = DockStyle.Top;
                    break;
            }
            var displaying = DisplayingRectangle;
            var hidden = new Rectangle(-displaying.Width, displaying.Y, displaying.Width, displaying.Height);
            foreach (Control control in Controls)
            {
                var pane = control as DockPane;
                if (pane != null)
                    pane.Bounds = pane == ActivePane ? displaying : hidden;
            }
            base.OnLayout(levent);
        }

        /// <summary>The library's own splitter of a slid-out window, which resizes it.</summary>
        internal static SplitterBase CreateSplitter(DockPanel.AutoHideWindowControl window)
        {
            return new SplitterControl(window);
        }
    }

    /// <summary>Title bar of a tool window: caption text, an auto-hide pin and a close button.</summary>
    internal sealed class PlainPaneCaption : DockPaneCaptionBase
    {
        private const int ButtonSize = 16;

        internal PlainPaneCaption(DockPane pane) : base(pane)
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override int MeasureHeight()
        {
            return Math.Max(ButtonSize + 4, TextRenderer.MeasureText("Ag", Font).Height + 6);
        }

        private bool CloseVisible
        {
            get { return DockPane.ActiveContent != null && DockPane.ActiveContent.DockHandler.CloseButtonVisible; }
        }

        private Rectangle CloseBounds
        {
            get { return new Rectangle(ClientSize.Width - ButtonSize - 3, (ClientSize.Height - ButtonSize) / 2, ButtonSize, ButtonSize); }
        }

        private Rectangle PinBounds
        {
            get
            {
                var right = CloseVisible ? CloseBounds.Left - 2 : ClientSize.Width - 3;
                return new Rectangle(right - ButtonSize, (ClientSize.Height - ButtonSize) / 2, ButtonSize, ButtonSize);
            }
        }

        private bool PinVisible
        {
            get { return !DockPane.IsFloat; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var active = DockPane.IsActivated;
            using (var back = new SolidBrush(active ? SystemColors.ActiveCaption : SystemColors.InactiveCaption))
                e.Graphics.FillRectangle(back, ClientRectangle);
            var fore = active ? SystemColors.ActiveCaptionText : SystemColors.InactiveCaptionText;
            var textRight = PinVisible ? PinBounds.Left - 2 : ClientSize.Width - 3;
            TextRenderer.DrawText(e.Graphics, DockPane.CaptionText ?? string.Empty, Font,
                new Rectangle(4, 0, Math.Max(0, textRight - 4), ClientSize.Height), fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            using (var pen = new Pen(fore, 1.5f))
            {
                if (PinVisible)
                {
                    var pin = PinBounds;
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    if (DockPane.IsAutoHide)
                    {
                        // Lying pin: the panel slides away when it loses focus.
                        e.Graphics.DrawRectangle(pen, pin.Left + 6, pin.Top + 5, 7, 5);
                        e.Graphics.DrawLine(pen, pin.Left + 6, pin.Top + 3, pin.Left + 6, pin.Top + 12);
                        e.Graphics.DrawLine(pen, pin.Left + 2, pin.Top + 8, pin.Left + 6, pin.Top + 8);
                    }
                    else
                    {
                        // Standing pin: the panel stays docked.
                        e.Graphics.DrawRectangle(pen, pin.Left + 5, pin.Top + 2, 5, 7);
                        e.Graphics.DrawLine(pen, pin.Left + 3, pin.Top + 9, pin.Left + 12, pin.Top + 9);
                        e.Graphics.DrawLine(pen, pin.Left + 8, pin.Top + 9, pin.Left + 8, pin.Top + 14);
                    }
                }
                if (CloseVisible)
                {
                    var close = CloseBounds;
                    e.Graphics.DrawLine(pen, close.Left + 4, close.Top + 4, close.Right - 4, close.Bottom - 4);
                    e.Graphics.DrawLine(pen, close.Right - 4, close.Top + 4, close.Left + 4, close.Bottom - 4);
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && PinVisible && PinBounds.Contains(e.Location))
            {
                DockPane.DockState = DockHelper.ToggleAutoHideState(DockPane.DockState);
                if (DockHelper.IsDockStateAutoHide(DockPane.DockState))
                    DockPane.DockPanel.ActiveAutoHideContent = null;
                return;
            }
            if (e.Button == MouseButtons.Left && CloseVisible && CloseBounds.Contains(e.Location))
            {
                DockPane.CloseActiveContent();
                return;
            }
            base.OnMouseUp(e);
        }

        protected override void OnRefreshChanges()
        {
            Invalidate();
        }
    }

    /// <summary>Tabs of the contents of one pane; a tool window with a single content shows none.</summary>
    internal sealed class PlainPaneStrip : DockPaneStripBase
    {
        private readonly Dictionary<Tab, Rectangle> bounds = new Dictionary<Tab, Rectangle>();

        internal PlainPaneStrip(DockPane pane) : base(pane)
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override int MeasureHeight()
        {
            if (Appearance == DockPane.AppearanceStyle.ToolWindow && Tabs.Count <= 1)
                return 0;
            return Math.Max(20, TextRenderer.MeasureText("Ag", Font).Height + 8);
        }

        private void Arrange()
        {
            bounds.Clear();
            var x = 0;
            for (var i = 0; i < Tabs.Count; i++)
            {
                var tab = Tabs[i];
                var width = TextRenderer.MeasureText(PlainDockTheme.TextOf(tab.Content), Font).Width + 12 +
                    (PlainDockTheme.IconOf(tab.Content) == null ? 0 : 20);
                bounds[tab] = new Rectangle(x, 0, width, ClientSize.Height);
                x += width;
            }
        }

        protected override Rectangle GetTabBounds(Tab tab)
        {
            Arrange();
            Rectangle rectangle;
            return bounds.TryGetValue(tab, out rectangle) ? rectangle : Rectangle.Empty;
        }

        protected override int HitTest(Point point)
        {
            Arrange();
            for (var i = 0; i < Tabs.Count; i++)
                if (bounds[Tabs[i]].Contains(point))
                    return i;
            return -1;
        }

        /// <summary>
        /// Empty, so the tabs always run on from the left edge and those past the right edge stay
        /// cut off. The library's own strips scroll their tab row so that the chosen tab comes into
        /// view.
        /// </summary>
        protected override void EnsureTabVisible(IDockContent content)
        {
        }

        public override GraphicsPath GetOutline(int index)
        {
            var path = new GraphicsPath();
            if (index < 0 || index >= Tabs.Count)
                return path;
            path.AddRectangle(RectangleToScreen(GetTabBounds(Tabs[index])));
            path.AddRectangle(DockPane.RectangleToScreen(DockPane.DisplayingRectangle));
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.FillRectangle(SystemBrushes.Control, ClientRectangle);
            Arrange();
            for (var i = 0; i < Tabs.Count; i++)
            {
                var tab = Tabs[i];
                var box = bounds[tab];
                var active = DockPane.ActiveContent == tab.Content;
                e.Graphics.FillRectangle(active ? SystemBrushes.Window : SystemBrushes.Control, box);
                e.Graphics.DrawRectangle(SystemPens.ControlDark, box.X, box.Y, box.Width - 1, box.Height - 1);
                var left = box.X + 6;
                var icon = PlainDockTheme.IconOf(tab.Content);
                if (icon != null)
                {
                    e.Graphics.DrawIcon(icon, new Rectangle(left, box.Y + (box.Height - 16) / 2, 16, 16));
                    left += 20;
                }
                TextRenderer.DrawText(e.Graphics, PlainDockTheme.TextOf(tab.Content), Font,
                    new Rectangle(left, box.Y, box.Right - left, box.Height), SystemColors.ControlText,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine);
            }
        }

        protected override void OnRefreshChanges()
        {
            Invalidate();
        }
    }

    /// <summary>The strips along the panel edges that hold the tabs of auto-hidden contents.</summary>
    internal sealed class PlainAutoHideStrip : AutoHideStripBase
    {
        private static readonly DockState[] Sides = { DockState.DockTopAutoHide, DockState.DockBottomAutoHide, DockState.DockLeftAutoHide, DockState.DockRightAutoHide };
        private readonly List<KeyValuePair<Tab, Rectangle>> tabs = new List<KeyValuePair<Tab, Rectangle>>();

        internal PlainAutoHideStrip(DockPanel panel) : base(panel)
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override int MeasureHeight()
        {
            return Math.Max(22, TextRenderer.MeasureText("Ag", Font).Height + 8);
        }

        private static bool Vertical(DockState side)
        {
            return side == DockState.DockLeftAutoHide || side == DockState.DockRightAutoHide;
        }

        private void Arrange()
        {
            tabs.Clear();
            foreach (var side in Sides)
            {
                var strip = GetTabStripRectangle(side);
                var offset = 4;
                var panes = GetPanes(side);
                for (var p = 0; p < panes.Count; p++)
                {
                    var paneTabs = panes[p].AutoHideTabs;
                    for (var t = 0; t < paneTabs.Count; t++)
                    {
                        var tab = paneTabs[t];
                        var length = TextRenderer.MeasureText(PlainDockTheme.TextOf(tab.Content), Font).Width + 12 +
                            (PlainDockTheme.IconOf(tab.Content) == null ? 0 : 20);
                        var box = Vertical(side)
                            ? new Rectangle(strip.X, strip.Y + offset, strip.Width, length)
                            : new Rectangle(strip.X + offset, strip.Y, length, strip.Height);
                        tabs.Add(new KeyValuePair<Tab, Rectangle>(tab, box));
                        offset += length + 2;
                    }
                    offset += 6;
                }
            }
        }

        protected override Rectangle GetTabBounds(Tab tab)
        {
            Arrange();
            foreach (var pair in tabs)
                if (pair.Key == tab)
                    return pair.Value;
            return Rectangle.Empty;
        }

        protected override IDockContent HitTest(Point point)
        {
            Arrange();
            foreach (var pair in tabs)
                if (pair.Value.Contains(point))
                    return pair.Key.Content;
            return null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.FillRectangle(SystemBrushes.Control, ClientRectangle);
            Arrange();
            foreach (var pair in tabs)
            {
                var box = pair.Value;
                var content = pair.Key.Content;
                var vertical = box.Height > box.Width && box.Width <= MeasureHeight();
                e.Graphics.FillRectangle(DockPanel.ActiveAutoHideContent == content ? SystemBrushes.Window : SystemBrushes.ControlLight, box);
                e.Graphics.DrawRectangle(SystemPens.ControlDark, box.X, box.Y, box.Width - 1, box.Height - 1);
                var icon = PlainDockTheme.IconOf(content);
                var start = 6;
                if (icon != null)
                {
                    e.Graphics.DrawIcon(icon, vertical
                        ? new Rectangle(box.X + (box.Width - 16) / 2, box.Y + 4, 16, 16)
                        : new Rectangle(box.X + 4, box.Y + (box.Height - 16) / 2, 16, 16));
                    start = 24;
                }
                using (var format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                {
                    if (vertical)
                    {
                        // Side tabs read top to bottom: the text is drawn turned a quarter turn.
                        var state = e.Graphics.Save();
                        e.Graphics.TranslateTransform(box.Right, box.Y + start);
                        e.Graphics.RotateTransform(90);
                        e.Graphics.DrawString(PlainDockTheme.TextOf(content), Font, SystemBrushes.ControlText, new RectangleF(0, 0, box.Height - start, box.Width), format);
                        e.Graphics.Restore(state);
                    }
                    else
                        e.Graphics.DrawString(PlainDockTheme.TextOf(content), Font, SystemBrushes.ControlText, new RectangleF(box.X + start, box.Y, box.Width - start, box.Height), format);
                }
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The strip control spans the whole panel and relies on its Region to show only the
            // edge bands; where a runtime ignores child regions (Mono) it would hide the docked
            // windows, so it is kept behind them. Docked windows never cover the bands.
            if (Parent != null && Parent.Controls.GetChildIndex(this) != Parent.Controls.Count - 1)
                SendToBack();
            Invalidate();
        }

        protected override void OnRefreshChanges()
        {
            Invalidate();
        }
    }

    /// <summary>Drag-docking feedback is not drawn; see the file header.</summary>
    internal sealed class HiddenOutline : DockOutlineBase
    {
        protected override void OnShow()
        {
        }

        protected override void OnClose()
        {
        }
    }

    internal sealed class HiddenIndicator : Control, DockPanel.IPaneIndicator, DockPanel.IPanelIndicator
    {
        private DockStyle status = DockStyle.None;

        internal HiddenIndicator()
        {
            Visible = false;
            Size = Size.Empty;
        }

        /// <summary>
        /// Each read gives a new, empty path. The theme indicators of the library give the outline
        /// of the arrows they show.
        /// </summary>
        public GraphicsPath DisplayingGraphicsPath
        {
            get { return new GraphicsPath(); }
        }

        public DockStyle Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// Every point tests as DockStyle.None, so a drag never finds a drop target through this
        /// indicator. The library's indicators return the side, or Fill, whose arrow lies under the
        /// point.
        /// </summary>
        public DockStyle HitTest(Point pt)
        {
            return DockStyle.None;
        }
    }
}

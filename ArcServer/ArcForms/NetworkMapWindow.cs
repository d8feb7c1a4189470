/*
 * Shows an interactive map of the cluster's network topology: a GViewer canvas with scrollbars, a
 * toolbar, a legend, a read-only details pane and a status line. RefreshMap is the central path.
 * It fetches a snapshot off the UI thread and projects it with NetworkMapView.Create for the
 * chosen mode. If the projection's signature is unchanged it updates the existing graph in place;
 * otherwise it builds a new graph. It then refreshes search candidates, highlights, scrollbars,
 * details and status. The toolbar, mouse handlers and RefreshMap all share the selection, hover,
 * search and view-revision fields, and bumping viewRevision makes an in-flight refresh discard its
 * result and run again. Link motion is suspended during refreshes, exports and mouse presses, and
 * reconfigured afterwards through UpdateMotion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using Microsoft.Msagl.GraphViewerGdi;
using IViewerObject = Microsoft.Msagl.Drawing.IViewerObject;

namespace ArcServer.ArcForms;

/// <summary>
/// On FormClosed it disposes the motion helper, mouse window, timer, tooltip, canvas brush and
/// every toolbar bitmap it created.
/// </summary>
internal sealed class NetworkMapWindow : Form
{
    /// <summary>
    /// Source of topology snapshots; GetNetworkTopology is called on a thread-pool thread inside
    /// RefreshMap.
    /// </summary>
    private readonly ArcEngine.ArCluster cluster;
    /// <summary>
    /// The viewer's own toolbar is hidden because this window supplies its own buttons; layout
    /// editing is switched on and off per mouse gesture.
    /// </summary>
    private readonly GViewer viewer = new() { Dock = DockStyle.Fill, ToolBarIsVisible = false, LayoutEditingEnabled = true };
    /// <summary>
    /// Panel2 (details) is fixed, so resizing the window grows or shrinks only the map; the
    /// splitter position is recalculated on Shown from the saved pane width.
    /// </summary>
    private readonly SplitContainer split = new()
    {
        Dock = DockStyle.Fill,
        Orientation = Orientation.Vertical,
        Size = new Size(900, 500),
        SplitterDistance = 625,
        Panel1MinSize = 200,
        Panel2MinSize = 140,
        FixedPanel = FixedPanel.Panel2,
        SplitterWidth = 6
    };
    /// <summary>
    /// Receives view help, node or link descriptions, and the status of a selected node that has
    /// vanished.
    /// </summary>
    private readonly TextBox details = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly ToolStripStatusLabel status = new("Reading topology...")
    {
        Spring = true,
        TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly ToolStripButton panAll = new("Pan mode") { CheckOnClick = true };
    private readonly ToolStripButton pause = new("Pause updates") { CheckOnClick = true };
    private readonly ToolStripButton motionButton = new("Link motion") { CheckOnClick = true };
    /// <summary>
    /// Holds every bitmap made for the toolbar, including the play icon that is not shown at start,
    /// so all of them are disposed on FormClosed.
    /// </summary>
    private readonly List<Image> toolbarImages = [];
    /// <summary>
    /// Buttons that need a drawn graph; they start disabled and are enabled by RefreshMap only when
    /// the projection has at least one node.
    /// </summary>
    private readonly List<ToolStripButton> graphButtons = [];
    /// <summary>
    /// Used only by the Local Neighborhood mode; any change clears the selection and forces a fresh
    /// layout.
    /// </summary>
    private readonly NumericUpDown neighborhoodHops = new()
    {
        Minimum = 1,
        Maximum = 10,
        Value = 2,
        Width = 48,
        AccessibleName = "Local Neighborhood hop count"
    };
    private readonly ToolStripLabel hopsLabel = new("Hops to view:");
    private readonly ToolStripComboBox viewMode = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        AutoSize = false,
        Width = 230
    };
    /// <summary>
    /// Editable drop-down: every text change runs SearchNode, and RefreshSearchCandidates keeps its
    /// list in step with the shown nodes.
    /// </summary>
    private readonly ToolStripComboBox nodeSearch = new()
    {
        DropDownStyle = ComboBoxStyle.DropDown,
        AutoSize = false,
        Width = 150,
        AccessibleName = "Find node",
        ToolTipText = "Find a callsign in the displayed view (case insensitive)"
    };
    private readonly ToolStripLabel searchStatus = new();
    /// <summary>
    /// Set while RefreshSearchCandidates rewrites Items and Text, so the TextChanged events raised
    /// by that rewrite do not start a search.
    /// </summary>
    private bool updatingSearch;
    /// <summary>
    /// Callsign matched by the last search; when it leaves the view it is cleared, and so is the
    /// selection if that selection came from the search.
    /// </summary>
    private string searchSelection;
    /// <summary>
    /// The combo items are added in the order Local, Simplified, All and the index is cast straight
    /// to the mode; an index of -1 (nothing selected) is clamped to 0.
    /// </summary>
    private NetworkMapMode Mode => (NetworkMapMode)Math.Max(0, viewMode.SelectedIndex);
    /// <summary>
    /// Rebuilds the search list from the shown nodes that are not spot sources, sorted
    /// case-insensitively. The item list is replaced only when it differs, so typing is not
    /// disturbed on every refresh.
    /// </summary>
    private void RefreshSearchCandidates()
    {
        if (shownView is null)
            return;
        // The typed text and caret position are captured so they can be put back after the item
        // list is replaced.
        var previous = nodeSearch.Text;
        var candidates = shownView.Nodes.Where(n => !n.SpotSource).Select(n => n.Callsign)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToArray();
        if (!nodeSearch.Items.Cast<string>().SequenceEqual(candidates))
        {
            updatingSearch = true;
            try
            {
                var selection = nodeSearch.ComboBox.SelectionStart;
                nodeSearch.Items.Clear();
                nodeSearch.Items.AddRange(candidates);
                nodeSearch.Text = previous;
                // The caret is clamped to the restored text's length so it can never point past
                // the end.
                nodeSearch.ComboBox.SelectionStart = Math.Min(selection, previous.Length);
            }
            finally
            {
                updatingSearch = false;
            }
        }
        // The searched node has dropped out of the projection, so the search result and any
        // selection it made are cleared and the highlights are redrawn.
        if (searchSelection is not null && !candidates.Contains(searchSelection))
        {
            if (selected == searchSelection)
                selected = null;
            searchSelection = null;
            searchStatus.Text = "Node unavailable";
            UpdateHighlights();
        }
    }
    /// <summary>
    /// Looks up the typed text with NetworkMapView.FindCall. A miss clears the selection made by
    /// search. A hit selects the node and moves the camera so the node is centred in the drawing
    /// panel.
    /// </summary>
    private void SearchNode()
    {
        if (updatingSearch || viewer.Graph is null || shownView is null)
            return;
        var query = nodeSearch.Text.Trim();
        var match = NetworkMapView.FindCall(shownView.Nodes, query);
        if (match is null)
        {
            if (selected == searchSelection)
                selected = null;
            searchSelection = null;
            // An empty query clears the status silently; any other miss shows "No match".
            searchStatus.Text = query.Length == 0 ? "" : "No match";
            UpdateHighlights();
            return;
        }
        var node = viewer.Graph.FindNode(match);
        // The callsign is in the projection but has no laid-out geometry in the drawn graph, so
        // nothing is selected or centred.
        if (node?.GeometryNode is null)
            return;
        searchSelection = match;
        searchStatus.Text = match;
        SelectNode(node);
        var transform = viewer.Transform;
        if (transform is null)
            return;
        var center = node.GeometryNode.Center;
        var size = viewer.DrawingPanel.ClientSize;
        // NetworkMapGraph.Center derives the new camera from the current transform, the node's
        // graph-space centre and the panel's pixel size.
        viewer.Transform = NetworkMapGraph.Center(transform, center, size.Width, size.Height);
        viewer.Invalidate();
        SyncScrollbars();
    }
    /// <summary>
    /// Replaces only the camera transform so the whole bounding box fits the panel; node positions
    /// are left as they are.
    /// </summary>
    private void FitMap()
    {
        if (viewer.Graph is null)
            return;
            viewer.Transform = NetworkMapGraph.Fit(viewer.Graph.GeometryGraph.BoundingBox, viewer.DrawingPanel.ClientSize.Width, viewer.DrawingPanel.ClientSize.Height);
        viewer.Invalidate();
        SyncScrollbars();
    }
    /// <summary>
    /// Periodic refresh every 10 seconds; it is started in the Shown handler and stopped in
    /// FormClosing.
    /// </summary>
    private readonly Timer timer = new() { Interval = 10000 };
    private readonly ToolTip tip = new();
    /// <summary>
    /// Window placement and details-pane width are stored next to the main settings file, with the
    /// extension changed to .network-map.xml.
    /// </summary>
    private readonly string preference = Path.ChangeExtension(MainWindowPlacement.SettingsPath(ArcShared.ArcUtils.ServerDataRuntime.InstallRoot), ".network-map.xml");
    private readonly HScrollBar horizontal = new() { Dock = DockStyle.Bottom };
    private readonly VScrollBar vertical = new() { Dock = DockStyle.Right };
    /// <summary>
    /// Guard that stops SyncScrollbars re-entering itself and stops ScrollCamera from acting while
    /// the bars are being rewritten.
    /// </summary>
    private bool syncingScroll;
    /// <summary>
    /// Maps the graph's bounding box through the camera to screen space, so the scroll ranges cover
    /// the drawn map at the current zoom and orientation.
    /// </summary>
    private void SyncScrollbars()
    {
        if (syncingScroll || viewer.Graph is null || viewer.Transform is null)
            return;
        syncingScroll = true;
        try
        {
            var bounds = viewer.Graph.GeometryGraph.BoundingBox;
            var transform = viewer.Transform;
            // All four corners are transformed because the transform may flip or scale an axis;
            // the screen minimum and maximum are taken after transforming.
            var corners = new[]
            {
                new Microsoft.Msagl.Core.Geometry.Point(bounds.Left, bounds.Bottom),
                new(bounds.Left, bounds.Top),
                new(bounds.Right, bounds.Bottom),
                new(bounds.Right, bounds.Top)
            }.Select(p => transform * p).ToArray();
            // Subtracting the translation gives the map's screen extent independent of the current
            // pan; the translation is passed separately so SetScroll can place the thumb.
            SetScroll(horizontal, corners.Min(p => p.X) - transform[0, 2], corners.Max(p => p.X) - transform[0, 2], viewer.DrawingPanel.ClientSize.Width, transform[0, 2]);
            SetScroll(vertical, corners.Min(p => p.Y) - transform[1, 2], corners.Max(p => p.Y) - transform[1, 2], viewer.DrawingPanel.ClientSize.Height, transform[1, 2]);
        }
        finally
        {
            syncingScroll = false;
        }
    }
    /// <summary>
    /// NetworkMapGraph.ScrollRange returns the new minimum, maximum and thumb value in elements 0,
    /// 1 and 2.
    /// </summary>
    private static void SetScroll(ScrollBar bar, double start, double end, int size, double translation)
    {
        var range = NetworkMapGraph.ScrollRange(start, end, size, translation);
        // The value is parked at the current minimum before the bounds change, and the new value
        // is assigned only once the new bounds are in place.
        bar.Value = bar.Minimum;
        bar.Minimum = range[0];
        bar.Maximum = range[1];
        // One page is the visible size and a small step is at least 16 pixels or a twelfth of the
        // view; a 600-pixel panel gives LargeChange 600 and SmallChange 50.
        bar.LargeChange = Math.Max(1, size);
        bar.SmallChange = Math.Max(16, size / 12);
        bar.Value = range[2];
        // The bar is enabled only when the range is larger than a page; a range of 0 to 599 in a
        // 600-pixel view gives 600 > 600, which is false, so the bar is disabled.
        bar.Enabled = bar.Maximum - bar.Minimum + 1 > bar.LargeChange;
    }
    /// <summary>
    /// Keeps the scale and rotation parts of the camera and replaces only the translation on the
    /// scrolled axis with the negated bar value, so moving the thumb right shifts the map left.
    /// </summary>
    private void ScrollCamera(bool x, int value)
    {
        if (syncingScroll || viewer.Graph is null)
            return;
        var transform = viewer.Transform;
        viewer.Transform = new Microsoft.Msagl.Core.Geometry.Curves.PlaneTransformation(transform[0, 0], transform[0, 1], x ? -value : transform[0, 2], transform[1, 0], transform[1, 1], x ? transform[1, 2] : -value);
        viewer.Invalidate();
        SyncScrollbars();
    }
    /// <summary>
    /// busy, closed and exporting gate refreshes and motion; resetRequested makes the next refresh
    /// discard node positions and fit a fresh layout.
    /// </summary>
    private bool exporting, busy, closed, resetRequested;
    /// <summary>
    /// signature is the mode plus the structure signature of the drawn graph; selected and hovered
    /// hold node ids from the drawing graph.
    /// </summary>
    private string signature, selected, hovered;
    /// <summary>
    /// Unfiltered snapshot from the last successful refresh, used for connection counts and to find
    /// the local node.
    /// </summary>
    private ArcEngine.NetworkTopologySnapshot fullSnapshot;
    private NetworkMapView shownView;
    private ArcEngine.NetworkTopologyLink selectedLink;
    /// <summary>
    /// Incremented whenever what the view should contain changes; a refresh compares it with the
    /// value it captured at start and abandons stale results.
    /// </summary>
    private int viewRevision;
    private readonly NetworkMapMotion motion;
    private readonly NetworkMapMouseWindow mouseWindow;
    /// <summary>
    /// cameraGesture is decided by the mouse window before the viewer sees a press; blockEditing
    /// stays set while a replacement graph is being built.
    /// </summary>
    private bool cameraGesture, blockEditing;
    private LinearGradientBrush canvasBrush;
    /// <summary>
    /// Camera transform captured at the start of a pan drag; it is non-null only while such a drag
    /// is in progress.
    /// </summary>
    private Microsoft.Msagl.Core.Geometry.Curves.PlaneTransformation panCamera;
    private Point panStart;
    private bool mouseHeld;
    internal NetworkMapWindow(ArcEngine.ArCluster arc)
    {
        cluster = arc;
        // Motion runs only while the window is open, visible and not minimised, no refresh is
        // running, no mouse button is held, no export is in progress and updates are not paused.
        motion = new(viewer.DrawingPanel, () =>
            !closed && !busy && !mouseHeld && !exporting && !pause.Checked && Visible && WindowState != FormWindowState.Minimized);
        Text = "Network Map - " + arc.Call;
        Size = new Size(1200, 800);
        MinimumSize = new Size(650, 400);
        var toolStrip = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            ImageScalingSize = new Size(24, 24),
            ShowItemToolTips = true,
            Padding = new Padding(4, 3, 4, 3)
        };
        // Mono paints overflowed items over the first ones; off Windows the bar wraps instead.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) toolStrip.LayoutStyle = ToolStripLayoutStyle.Flow;
        // ConfigureButton returns the pause bitmap; the play bitmap is made separately and added
        // to toolbarImages so it is disposed too.
        var pauseIcon = ConfigureButton(pause, "Pause", "Pause automatic map updates");
        var resumeIcon = ToolbarIcon("Play");
        toolbarImages.Add(resumeIcon);
        pause.CheckedChanged += (_, _) =>
        {
            pause.Image = pause.Checked ? resumeIcon : pauseIcon;
            pause.Text = pause.Checked ? "Resume updates" : "Pause updates";
            pause.ToolTipText = pause.Text;
            pause.AccessibleName = pause.Text;
            UpdateMotion();
            // Resuming refreshes at once instead of waiting for the next timer tick.
            if (!pause.Checked)
                RefreshMap();
        };
        toolStrip.Items.Add(pause);
        ConfigureButton(motionButton, "Motion", "Link motion: subtle bidirectional animation on selected peer links (up to 12); illustrates connections, not measured traffic.");
        motionButton.CheckedChanged += (_, _) => UpdateMotion();
        // The motion predicate depends on visibility and window state, so both events reconfigure
        // motion.
        VisibleChanged += (_, _) => UpdateMotion();
        Resize += (_, _) => UpdateMotion();
        var refresh = new ToolStripButton("Refresh now");
        ConfigureButton(refresh, "Refresh", "Refresh the visible topology now");
        refresh.Click += (_, _) => RefreshMap();
        toolStrip.Items.Add(refresh);
        toolStrip.Items.Add(new ToolStripSeparator());
        toolStrip.Items.Add(new ToolStripLabel("View:"));
        viewMode.Items.AddRange(["Local Neighborhood", "Simplified Network", "All Links"]);
        viewMode.SelectedIndex = 0;
        viewMode.ToolTipText = "Local: nodes within the selected hop count. Simplified: compact overview with alternate links hidden, not spot routes. All: every retained link.";
        // A mode change clears the selection and bumps the revision so an in-flight refresh
        // discards its result. It also requests a reset so the new projection gets a fresh, fitted
        // layout.
        viewMode.SelectedIndexChanged += (_, _) =>
        {
            // The hop count applies only to the Local Neighborhood view, so it is greyed out in
            // the other modes.
            neighborhoodHops.Enabled = Mode == NetworkMapMode.LocalNeighborhood;
            hopsLabel.Enabled = neighborhoodHops.Enabled;
            selected = null;
            selectedLink = null;
            viewRevision++;
            resetRequested = true;
            ShowViewHelp();
            RefreshMap();
        };
        toolStrip.Items.Add(viewMode);
        toolStrip.Items.Add(hopsLabel);
        toolStrip.Items.Add(new ToolStripControlHost(neighborhoodHops)
        {
            ToolTipText = "Local Neighborhood distance: 1 to 10 hops; default 2. Only received topology can be shown."
        });
        // A new hop count changes which nodes qualify, so it takes the same reset path as a mode
        // change.
        neighborhoodHops.ValueChanged += (_, _) =>
        {
            selected = null;
            selectedLink = null;
            viewRevision++;
            resetRequested = true;
            ShowViewHelp();
            RefreshMap();
        };
        toolStrip.Items.Add(new ToolStripSeparator());
        toolStrip.Items.Add(new ToolStripLabel("Find node:"));
        toolStrip.Items.Add(nodeSearch);
        toolStrip.Items.Add(searchStatus);
        nodeSearch.TextChanged += (_, _) => SearchNode();
        // The viewer's built-in pan mode stays off; dragging the camera is handled by this
        // window's own mouse handlers.
        viewer.PanButtonPressed = false;
        viewer.LayoutEditingEnabled = true;
        toolStrip.Items.Add(new ToolStripSeparator());
        ConfigureButton(panAll, "Pan", "Pan mode: drag anywhere to move the map; switch off to drag individual nodes");
        graphButtons.Add(panAll);
        // Clicking keeps the viewer's own pan mode off; the toggled panAll.Checked is read by the
        // mouse-window callback instead.
        panAll.Click += (_, _) => viewer.PanButtonPressed = false;
        toolStrip.Items.Add(panAll);
        toolStrip.Items.Add(motionButton);
        var fit = new ToolStripButton("Fit visible map");
        ConfigureButton(fit, "Fit", "Fit the visible map in the window without moving nodes");
        fit.Click += (_, _) => FitMap();
        toolStrip.Items.Add(fit);
        var arrange = new ToolStripButton("Arrange and fit");
        ConfigureButton(arrange, "Arrange", "Rearrange the visible map and fit it in the window");
        // Clears the selection and requests a reset; with no kept positions, RefreshMap builds a
        // new layout and fits it.
        arrange.Click += (_, _) =>
        {
            selected = null;
            selectedLink = null;
            viewRevision++;
            resetRequested = true;
            RefreshMap();
        };
        toolStrip.Items.Add(arrange);
        graphButtons.Add(fit);
        graphButtons.Add(arrange);
        toolStrip.Items.Add(new ToolStripSeparator());
        // Each click multiplies the zoom by 1.25 or 0.8, clamped to 0.01 through 100; a zoom of 90
        // zoomed in becomes 112.5 and is clamped to 100.
        foreach (var zoom in new[] { ("Zoom in", 1.25), ("Zoom out", .8) })
        {
            var factor = zoom.Item2;
            var button = new ToolStripButton(zoom.Item1);
            ConfigureButton(button, factor > 1 ? "ZoomIn" : "ZoomOut", zoom.Item1);
            graphButtons.Add(button);
            button.Click += (_, _) =>
            {
                if (viewer.Graph is null)
                    return;
                viewer.ZoomF = Math.Max(.01, Math.Min(100, viewer.ZoomF * factor));
                viewer.Invalidate();
                SyncScrollbars();
            };
            toolStrip.Items.Add(button);
        }
        toolStrip.Items.Add(new ToolStripSeparator());
        var exportButton = new ToolStripButton("Export Image...");
        ConfigureButton(exportButton, "Export", "Export the current view or the whole displayed map as an image");
        exportButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        exportButton.Click += (_, _) => ExportImage();
        graphButtons.Add(exportButton);
        toolStrip.Items.Add(exportButton);
        var copyButton = new ToolStripButton("Copy Image");
        ConfigureButton(copyButton, "Copy", "Copy the visible map canvas as an image to the clipboard");
        copyButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        copyButton.Click += (_, _) => CopyViewImage();
        graphButtons.Add(copyButton);
        toolStrip.Items.Add(copyButton);
        // Stay disabled until a refresh produces a non-empty projection.
        foreach (var button in graphButtons)
            button.Enabled = false;
        var strip = new StatusStrip { SizingGrip = true };
        strip.Items.Add(status);
        var legend = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            Text = "Green: ARC6.6   Blue: legacy ARC6   Brown: ARC4   Purple: DXSpider   Teal: CC-Cluster   Gray: unknown\r\n" +
                "Solid: direct to this node   Dashed: peer-reported connection   Arrows: initiator (traffic flows both ways)"
        };
        // Keep the graph beside the scrollbars; the legend spans below the whole region.
        var viewport = new Panel { Dock = DockStyle.Fill };
        // WinForms docks the last-added control first, so the horizontal bar spans the bottom, the
        // vertical bar sits on the right above it, and the viewer fills what is left.
        viewport.Controls.Add(viewer);
        viewport.Controls.Add(vertical);
        viewport.Controls.Add(horizontal);
        viewer.BackColor = viewer.DrawingPanel.BackColor = Color.FromArgb(22, 27, 34);
        split.Panel1.Controls.Add(viewport);
        split.Panel2.Controls.Add(details);
        // Same reverse docking order: the status strip takes the bottom edge, the toolbar the top,
        // the legend sits above the status strip and the split container fills the centre.
        Controls.Add(split);
        Controls.Add(legend);
        Controls.Add(toolStrip);
        Controls.Add(strip);
        ArcShared.Forms.DesktopTypography.Apply(this);
        // Typography may change the font, so the view selector is resized after it and again on
        // any later font change.
        SizeViewSelector();
        viewMode.ComboBox.FontChanged += (_, _) => SizeViewSelector();
        // Runs before the viewer handles a left press. A press becomes a camera gesture when the
        // viewer's own pan or zoom modes are off and Pan mode is on, the press is a double-click,
        // or it is not on a node (a label counts as its parent). Node dragging is then disabled
        // for that gesture.
        mouseWindow = new(
            clicks => {
                var point = viewer.DrawingPanel.PointToClient(Cursor.Position);
                var hit = viewer.GetObjectAt(point) as IViewerObject;
                var label = hit as DLabel;
                var onNode = hit is not null && (label is null ? hit.DrawingObject : label.Parent.DrawingObject) is Microsoft.Msagl.Drawing.Node;
                cameraGesture = !viewer.PanButtonPressed && !viewer.WindowZoomButtonPressed && (panAll.Checked || clicks > 1 || !onNode);
                viewer.LayoutEditingEnabled = !cameraGesture && !blockEditing;
            },
            () => { cameraGesture = false; viewer.LayoutEditingEnabled = !blockEditing; });
        // The message hook is attached to the panel's handle and reattached whenever the handle is
        // recreated.
        viewer.DrawingPanel.HandleCreated += (_, _) => mouseWindow.AssignHandle(viewer.DrawingPanel.Handle);
        viewer.DrawingPanel.HandleDestroyed += (_, _) => mouseWindow.Dispose();
        // The handle may already exist, in which case HandleCreated will not fire for it.
        if (viewer.DrawingPanel.IsHandleCreated)
            mouseWindow.AssignHandle(viewer.DrawingPanel.Handle);
        // Mono passes no messages to a NativeWindow laid over an existing control, so off Windows
        // the panel's own left-button events, which run before the viewer acts, drive the callbacks.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            viewer.DrawingPanel.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) mouseWindow.BeforeDown(e.Clicks); };
            viewer.DrawingPanel.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) mouseWindow.AfterUp(); };
        }
        horizontal.Scroll += (_, e) => ScrollCamera(true, e.NewValue);
        vertical.Scroll += (_, e) => ScrollCamera(false, e.NewValue);
        // Zooms and other camera changes made by the viewer itself resync the scrollbars and the
        // motion camera.
        viewer.ViewChangeEvent += (_, _) => { SyncScrollbars(); UpdateMotion(); };
        viewer.DrawingPanel.SizeChanged += (_, _) => { UpdateCanvasBrush(); SyncScrollbars(); UpdateMotion(); };
        UpdateCanvasBrush();
        // Focusing the panel when the mouse enters lets wheel events reach it without a click
        // first.
        viewer.DrawingPanel.MouseEnter += (_, _) => viewer.DrawingPanel.Focus();
        viewer.MouseWheel += (_, _) => SyncScrollbars();
        // Any press sets mouseHeld, which blocks refreshes and motion. A camera drag starts only
        // when the gesture was classified as one, and it captures the mouse so the drag keeps
        // working outside the panel.
        viewer.MouseDown += (_, e) => {
            mouseHeld = true;
            motion.Suspend();
            if (viewer.Graph is null || blockEditing || !cameraGesture) return;
            panStart = e.Location;
            panCamera = NetworkMapGraph.Pan(viewer.Transform, 0, 0);
            viewer.DrawingPanel.Capture = true;
            viewer.DrawingPanel.Cursor = Cursors.Hand;
        };
        viewer.MouseMove += (_, e) => {
            if (panCamera is null)
                return;
            // Each move applies the total offset from the press point to the starting camera, so
            // repeated small moves do not accumulate drift.
            viewer.Transform = NetworkMapGraph.Pan(panCamera, e.X - panStart.X, e.Y - panStart.Y);
            viewer.DrawingPanel.Invalidate();
            SyncScrollbars();
        };
        // Capture is released only when this handler started a pan. Clearing mouseHeld lets the
        // next timer tick refresh again.
        viewer.MouseUp += (_, _) => { var moved = panCamera is not null; panCamera = null; mouseHeld = false; if (moved) viewer.DrawingPanel.Capture = false; viewer.DrawingPanel.Cursor = Cursors.Default; SyncScrollbars(); UpdateMotion(); };
        // Losing capture, for example to another window, ends the pan and the held state as well.
        viewer.DrawingPanel.MouseCaptureChanged += (_, _) => { if (!viewer.DrawingPanel.Capture) { panCamera = null; mouseHeld = false; viewer.DrawingPanel.Cursor = Cursors.Default; } };
        // Double-clicking a node or its label selects it; the mouse window has already made the
        // double-click a camera gesture, so the node is not dragged.
        viewer.MouseDoubleClick += (_, _) =>
        {
            var hit = viewer.ObjectUnderMouseCursor;
            var label = hit as DLabel;
            var node = hit is null ? null : (label is null ? hit.DrawingObject : label.Parent.DrawingObject) as Microsoft.Msagl.Drawing.Node;
            if (node is null)
                return;
            SelectNode(node);
        };
        // A click on empty space clears the node and link selection. In Simplified mode this also
        // refreshes, because that projection is built around the selected node.
        viewer.MouseClick += (_, _) =>
        {
            var hit = viewer.ObjectUnderMouseCursor;
            if (hit is null)
            {
                selectedLink = null;
                if (selected is not null)
                {
                    selected = null;
                    viewRevision++;
                    if (Mode == NetworkMapMode.SimplifiedNetwork)
                        RefreshMap();
                }
                ShowViewHelp();
                UpdateHighlights();
                return;
            }
            var label = hit as DLabel;
            var obj = label is null ? hit.DrawingObject : label.Parent.DrawingObject;
            if (obj is Microsoft.Msagl.Drawing.Node node)
            {
                SelectNode(node);
                return;
            }
            // Edge user data is read as a topology link; any other object leaves no selected link
            // but is still described.
            selectedLink = obj.UserData as ArcEngine.NetworkTopologyLink;
            ShowDetails(obj.UserData);
            UpdateHighlights();
        };
        // Tracks the hovered node id for highlighting and shows a tooltip describing the object
        // under the cursor, or an empty one.
        viewer.ObjectUnderMouseCursorChanged += (_, _) => {
            var hit = viewer.ObjectUnderMouseCursor;
            var label = hit as DLabel;
            var obj = hit is null ? null : label is null ? hit.DrawingObject : label.Parent.DrawingObject;
            hovered = obj is Microsoft.Msagl.Drawing.Node n ? n.Id : null;
            UpdateHighlights();
            viewer.SetToolTip(tip, obj is null ? "" : Describe(obj.UserData));
        };
        // Ticks are skipped while paused or minimised; RefreshMap itself ignores ticks that arrive
        // while a refresh is running or a button is held.
        timer.Tick += (_, _) => { if (!pause.Checked && WindowState != FormWindowState.Minimized) RefreshMap(); };
        Shown += (_, _) =>
        {
            // Restore returns the saved details-pane width; anything under 140 (the pane minimum)
            // falls back to 275.
            var persisted = SetupWindowPreference.Restore(this, preference, true);
            if (persisted < 140)
                persisted = 275;
            // The width is scaled from 96 DPI; 275 at 144 DPI gives 412.5, which Math.Round's
            // default to-even rounding makes 412.
            persisted = (int)Math.Round(persisted * ControlDpi.Of(this) / 96.0);
            // The splitter sits so the details pane gets that width, clamped so both panes keep
            // their minimum sizes.
            split.SplitterDistance = Math.Max(split.Panel1MinSize,
                Math.Min(split.ClientSize.Width - split.SplitterWidth - split.Panel2MinSize,
                    split.ClientSize.Width - split.SplitterWidth - persisted));
            RefreshMap();
            timer.Start();
        };
        // closed is set first so pending refresh continuations stop before touching the form, and
        // the current details-pane width is saved.
        FormClosing += (_, _) => { SetupWindowPreference.Save(this, split.Panel2.Width, preference); closed = true; motion.Suspend(); timer.Stop(); };
        // The viewer is pointed at a stock brush before the canvas brush is disposed, so it never
        // holds a disposed brush.
        FormClosed += (_, _) => { motion.Dispose(); mouseWindow.Dispose(); timer.Dispose(); tip.Dispose(); viewer.OutsideAreaBrush = Brushes.Black; canvasBrush?.Dispose(); foreach (var image in toolbarImages) image.Dispose(); };
        ShowViewHelp();
    }
    /// <summary>
    /// Width is the larger of 230 and the widest item text plus a scrollbar width and 32 pixels of
    /// room for the drop-down arrow.
    /// </summary>
    private void SizeViewSelector()
    {
        if (viewMode.Items.Count == 0)
            return;
        var widestItem = viewMode.Items.Cast<object>().Max(item => TextRenderer.MeasureText(Convert.ToString(item), viewMode.Font).Width);
        var width = Math.Max(230, widestItem + SystemInformation.VerticalScrollBarWidth + 32);
        viewMode.Width = width;
        viewMode.DropDownWidth = width;
    }
    /// <summary>
    /// Uses the viewer's own save dialog, limited to raster images. Motion is held off while it
    /// runs, and a failure is shown to the user instead of escaping the click handler.
    /// </summary>
    private void ExportImage()
    {
        if (viewer.Graph is null || viewer.Graph.NodeCount == 0)
            return;
        exporting = true;
        motion.Suspend();
        try
        {
            viewer.SaveAsImageEnabled = true;
            viewer.SaveAsMsaglEnabled = false;
            viewer.SaveInVectorFormatEnabled = false;
            viewer.SaveButtonPressed();
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "Could not export the map image.\r\n" + e.Message, "Network Map", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            exporting = false;
            UpdateMotion();
        }
    }
    /// <summary>
    /// Renders the panel's client area into a bitmap and puts it on the clipboard; an empty graph
    /// or a zero-sized panel is skipped because the bitmap needs positive dimensions.
    /// </summary>
    private void CopyViewImage()
    {
        var size = viewer.DrawingPanel.ClientSize;
        if (viewer.Graph is null || viewer.Graph.NodeCount == 0 || size.Width < 1 || size.Height < 1)
            return;
        exporting = true;
        motion.Suspend();
        try
        {
            using var bitmap = new Bitmap(size.Width, size.Height);
            viewer.DrawingPanel.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
            Clipboard.SetImage(bitmap);
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "Could not copy the map image to the clipboard.\r\n" + e.Message,
                "Network Map", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            exporting = false;
            UpdateMotion();
        }
    }
    /// <summary>
    /// Makes the button image-only with a custom tooltip, keeps its text as the accessible name,
    /// and records the bitmap for disposal.
    /// </summary>
    private Image ConfigureButton(ToolStripButton button, string glyph, string tooltip)
    {
        var image = ToolbarIcon(glyph);
        toolbarImages.Add(image);
        button.Image = image;
        button.DisplayStyle = ToolStripItemDisplayStyle.Image;
        button.ToolTipText = tooltip;
        button.AccessibleName = button.Text;
        button.AutoToolTip = false;
        button.Padding = new Padding(4);
        return image;
    }
    /// <summary>
    /// Draws a 24 by 24 glyph in the system text colour; a glyph name not listed here gives a blank
    /// bitmap.
    /// </summary>
    private static Bitmap ToolbarIcon(string glyph)
    {
        var image = new Bitmap(24, 24);
        using var graphics = Graphics.FromImage(image);
        using var pen = new Pen(SystemColors.ControlText, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var brush = new SolidBrush(SystemColors.ControlText);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (glyph == "Pause")
        {
            graphics.FillRectangle(brush, 6, 4, 4, 16);
            graphics.FillRectangle(brush, 14, 4, 4, 16);
        }
        else if (glyph == "Play") graphics.FillPolygon(brush, [new Point(7,4), new Point(20,12), new Point(7,20)]);
        else if (glyph == "Motion")
        {
            graphics.DrawLine(pen, 3, 7, 21, 7);
            graphics.DrawLines(pen, [new Point(17,3), new Point(21,7), new Point(17,11)]);
            graphics.DrawLine(pen, 3, 17, 21, 17);
            graphics.DrawLines(pen, [new Point(7,13), new Point(3,17), new Point(7,21)]);
        }
        else if (glyph == "Refresh")
        {
            graphics.DrawArc(pen, 4, 4, 16, 16, 40, 285); graphics.FillPolygon(brush, [new Point(18,2), new Point(22,8), new Point(15,8)]);
        }
        else if (glyph is "ZoomIn" or "ZoomOut")
        {
            graphics.DrawEllipse(pen, 3, 3, 13, 13); graphics.DrawLine(pen, 15, 15, 21, 21);
            graphics.DrawLine(pen, 6f, 9.5f, 13f, 9.5f);
            if (glyph == "ZoomIn") graphics.DrawLine(pen, 9.5f, 6f, 9.5f, 13f);
        }
        else if (glyph == "Pan")
        {
            graphics.DrawLine(pen, 3, 12, 21, 12); graphics.DrawLine(pen, 12, 3, 12, 21);
            foreach (var arrow in new[]
            {
                new[] { new Point(6,9), new Point(3,12), new Point(6,15) },
                new[] { new Point(18,9), new Point(21,12), new Point(18,15) },
                new[] { new Point(9,6), new Point(12,3), new Point(15,6) },
                new[] { new Point(9,18), new Point(12,21), new Point(15,18) }
            }) graphics.DrawLines(pen, arrow);
        }
        else if (glyph == "Fit")
        {
            graphics.DrawLines(pen, [new(9,3), new(3,3), new(3,9)]); graphics.DrawLines(pen, [new(15,3), new(21,3), new(21,9)]);
            graphics.DrawLines(pen, [new(3,15), new(3,21), new(9,21)]); graphics.DrawLines(pen, [new(15,21), new(21,21), new(21,15)]);
            graphics.DrawRectangle(pen, 8, 8, 8, 8);
        }
        else if (glyph == "Export")
        {
            graphics.DrawRectangle(pen, 3, 3, 17, 13); graphics.DrawLines(pen, [new(5,13), new(9,8), new(13,12), new(16,7)]);
            graphics.DrawLine(pen, 12, 16, 12, 22); graphics.DrawLines(pen, [new(9,19), new(12,22), new(15,19)]);
        }
        else if (glyph == "Copy")
        {
            graphics.DrawRectangle(pen, 7, 7, 14, 14); graphics.DrawLines(pen, [new(16,5), new(16,2), new(2,2), new(2,16), new(5,16)]);
        }
        else if (glyph == "Arrange")
        {
            graphics.DrawLine(pen, 12, 7, 5, 17); graphics.DrawLine(pen, 12, 7, 19, 17); graphics.DrawLine(pen, 5, 17, 19, 17);
            graphics.FillRectangle(brush, 9, 2, 6, 6); graphics.FillRectangle(brush, 2, 16, 6, 6); graphics.FillRectangle(brush, 16, 16, 6, 6);
        }
        return image;
    }
    /// <summary>
    /// Rebuilds the vertical gradient for the panel's current size, at least 1 by 1 pixel. It
    /// assigns the new brush before disposing the old one so the viewer never paints with a
    /// disposed brush.
    /// </summary>
    private void UpdateCanvasBrush()
    {
        var size = viewer.DrawingPanel.ClientSize;
        var replacement = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, size.Width), Math.Max(1, size.Height)), Color.FromArgb(27, 33, 41), Color.FromArgb(20, 25, 32), LinearGradientMode.Vertical);
        var old = canvasBrush;
        canvasBrush = replacement;
        viewer.OutsideAreaBrush = replacement;
        old?.Dispose();
        viewer.DrawingPanel.Invalidate();
    }
    /// <summary>
    /// Decodes an identity whose first character is a digit from 0 to 7 and whose text up to the
    /// first colon matches the node's callsign. Bit 4 means node rather than user, bit 1 means
    /// reported here, and bit 2 means traditional PC protocol. For "6NODE" with callsign NODE the
    /// result is "NODE (node, reported not here, traditional PC protocol)". Anything else is
    /// returned unchanged.
    /// </summary>
    private static string DescribeReportedIdentity(ArcEngine.NetworkTopologyNode node)
    {
        var identity = node.Identity;
        if (string.IsNullOrEmpty(identity) || identity.Length < 2 || identity[0] < '0' || identity[0] > '7')
            return identity;
        var separator = identity.IndexOf(':');
        var embeddedCallsign = separator < 0 ? identity.Substring(1) : identity.Substring(1, separator - 1);
        if (!string.Equals(embeddedCallsign, node.Callsign, StringComparison.OrdinalIgnoreCase))
            return identity;
        var bits = identity[0] - '0';
        var kind = (bits & 4) != 0 ? "node" : "user";
        var location = (bits & 1) != 0 ? "reported here" : "reported not here";
        var protocol = (bits & 2) != 0 ? ", traditional PC protocol" : "";
        return identity.Substring(1) + " (" + kind + ", " + location + protocol + ")";
    }
    /// <summary>
    /// Shows the largest whole unit plus the next one down; 90 seconds gives "1m 30s" and 26.5
    /// hours gives "1d 2h 30m". A negative span means the timestamp is later than the local clock.
    /// </summary>
    private static string DescribeDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
            return "timestamp ahead of local clock";
        if (duration.TotalDays >= 1)
            return ((int)duration.TotalDays) + "d " + duration.Hours + "h " + duration.Minutes + "m";
        if (duration.TotalHours >= 1)
            return ((int)duration.TotalHours) + "h " + duration.Minutes + "m";
        if (duration.TotalMinutes >= 1)
            return ((int)duration.TotalMinutes) + "m " + duration.Seconds + "s";
        return ((int)duration.TotalSeconds) + "s";
    }
    /// <summary>
    /// The local node adds uptime and direct peer count. A direct peer adds who opened the link,
    /// judged by comparing DirectInitiator with its own callsign and the local node's callsign.
    /// Other nodes add report age. Every node adds snapshot age when a capture time exists.
    /// </summary>
    private string DescribeNodeContext(ArcEngine.NetworkTopologyNode node)
    {
        var addition = "";
        if (node.Local)
        {
            if (node.LocalUptime.HasValue)
                addition += "\r\nServer uptime at snapshot: " + DescribeDuration(node.LocalUptime.Value);
            if (node.DirectPeerCount.HasValue)
                addition += "\r\nDirect cluster peers: " + node.DirectPeerCount.Value;
        }
        else
        {
            if (node.Direct)
            {
                var local = fullSnapshot?.Nodes.FirstOrDefault(n => n.Local);
                var origin = node.DirectInitiator == node.Callsign
                    ? "Peer connected to this node"
                    : local is not null && node.DirectInitiator == local.Callsign
                        ? "This node connected to peer"
                        : "Unknown";
                addition += "\r\nConnection origin: " + origin;
            }
            if (node.RefreshedUtc.HasValue)
                addition += "\r\nTopology report age: " + DescribeDuration(DateTime.UtcNow - node.RefreshedUtc.Value);
        }
        if (fullSnapshot is not null && fullSnapshot.CapturedUtc != default)
            addition += "\r\nMap snapshot age: " + DescribeDuration(DateTime.UtcNow - fullSnapshot.CapturedUtc);
        return addition;
    }
    /// <summary>
    /// Spot sources are checked before ordinary nodes and links because they use the same types
    /// with different wording; any other value describes as empty text.
    /// </summary>
    private string Describe(object value)
    {
        var node = value as ArcEngine.NetworkTopologyNode;
        if (node is not null && node.SpotSource)
            return (node.DisplayName ?? node.Callsign) + "\r\nLocal outgoing spot source\r\n" + node.Status +
                   "\r\nEndpoint: " + node.Endpoint;
        if (node is not null)
            return node.Callsign + "\r\n" + node.Status + "\r\n" +
                   (node.Local ? "This node (local instance)" : node.Direct ? "Direct peer" : "Peer-reported node") +
                   (string.IsNullOrEmpty(node.Software) ? "" : "\r\nSoftware: " + node.Software) +
                   "\r\nUsers: " + (node.UserCount?.ToString() ?? "unknown") +
                   (string.IsNullOrEmpty(node.UserCountSource) ? "" : "\r\nCount source: " + node.UserCountSource) +
                   (node.UserCountUtc is null ? "" : "\r\nCount UTC: " + node.UserCountUtc.Value.ToString("u")) +
                   (node.RefreshedUtc is null ? "" : "\r\nReport UTC: " + node.RefreshedUtc.Value.ToString("u")) +
                   (string.IsNullOrEmpty(node.Identity) ? "" : "\r\nReported identity: " + DescribeReportedIdentity(node)) +
                   DescribeNodeContext(node);
        var link = value as ArcEngine.NetworkTopologyLink;
        if (link is not null && link.SpotSource)
            return link.Source + " -> " + link.TargetDisplayName + "\r\nOutgoing IRC connection; accepted spots are delivered locally only. This is not a cluster peer or a spot-forwarding path.";
        if (link is not null)
            return link.Source + " <-> " + link.Target + "\r\n" +
                   (link.Direct ? "Direct connection to this node" : "Peer-reported connection; may be asymmetric or incomplete") +
                    (string.IsNullOrEmpty(link.InitiatedBy) ? "" : "\r\nInitiated by: " + link.InitiatedBy + " (bidirectional traffic)") +
                   "\r\nReported by: " + link.ReportedBy;
        return "";
    }
    /// <summary>
    /// Motion centres on the selected node only when no link is selected; it is not reconfigured
    /// once the window is closing.
    /// </summary>
    private void UpdateMotion()
    {
        if (motion is not null && !closed)
            motion.Configure(viewer.Graph, selectedLink is null ? selected : null, viewer.Transform, motionButton.Checked);
    }
    /// <summary>
    /// A node is highlighted when selected or hovered. An edge is highlighted when it matches the
    /// selected link in either direction or touches the selected node, and hover-highlighted when
    /// it touches the hovered node.
    /// </summary>
    private void UpdateHighlights()
    {
        if (viewer.Graph is null)
            return;
        foreach (var node in viewer.Graph.Nodes)
            NetworkMapGraph.Highlight(node, node.Id == selected, node.Id == hovered);
        foreach (var edge in viewer.Graph.Edges)
        {
            // Each edge's user data is cast directly to a topology link.
            var link = (ArcEngine.NetworkTopologyLink)edge.UserData;
            var related = selectedLink is not null &&
                ((link.Source == selectedLink.Source && link.Target == selectedLink.Target) ||
                 (link.Source == selectedLink.Target && link.Target == selectedLink.Source));
            NetworkMapGraph.Highlight(edge, related || link.Source == selected || link.Target == selected, link.Source == hovered || link.Target == hovered);
        }
        UpdateMotion();
        viewer.DrawingPanel.Invalidate();
    }
    private void ShowViewHelp()
    {
        details.Text = NetworkMapView.Help(Mode, (int)neighborhoodHops.Value) +
            "\r\n\r\nThis node's known topology is not a complete worldwide map. IRC spot sources are local-only inputs, not cluster peers." +
            "\r\n\r\nClick a node or link for details. Wheel zooms; drag empty space to pan or a node to reposition it. Pan mode lets you drag anywhere. Fit visible map keeps positions; Arrange and fit rearranges them. Export Image offers the current view or whole displayed map; Copy Image copies the visible canvas. User counts are reported, not authenticated. Expired reports disappear on refresh. Link motion is optional and illustrates bidirectional peer connections, not packet activity or traffic rates.";
    }
    /// <summary>
    /// In Simplified mode a changed selection refreshes, because that projection reveals all
    /// retained links of the selected node.
    /// </summary>
    private void SelectNode(Microsoft.Msagl.Drawing.Node node)
    {
        var changed = selected != node.Id;
        selected = node.Id;
        selectedLink = null;
        ShowDetails(node.UserData);
        UpdateHighlights();
        if (changed && Mode == NetworkMapMode.SimplifiedNetwork)
        {
            viewRevision++;
            RefreshMap();
        }
    }
    /// <summary>
    /// For a node it compares links in the full snapshot with links in the shown view; 7 retained
    /// and 4 shown reads "7; 4 shown, 3 hidden."
    /// </summary>
    private void ShowDetails(object value)
    {
        details.Text = NetworkMapView.Help(Mode, (int)neighborhoodHops.Value) +
            "\r\n\r\nSelected connection details\r\n" + Describe(value);
        var node = value as ArcEngine.NetworkTopologyNode;
        if (node is not null && fullSnapshot is not null && shownView is not null)
        {
            var retained = fullSnapshot.Links.Count(e => e.Source == node.Callsign || e.Target == node.Callsign);
            var shown = shownView.Links.Count(e => e.Source == node.Callsign || e.Target == node.Callsign);
            details.AppendText("\r\nConnections in retained snapshot: " + retained +
                "; " + shown + " shown, " + (retained - shown) + " hidden.");
            if (Mode == NetworkMapMode.SimplifiedNetwork)
                details.AppendText("\r\nSelected node reveals all its retained links. Display paths are not spot routes.");
        }
    }
    /// <summary>
    /// Runs one refresh at a time. Mode, hop limit, selection, revision and the reset request are
    /// captured before the first await so later UI changes do not alter this run; they are caught
    /// by the revision check instead.
    /// </summary>
    private async void RefreshMap()
    {
        // Skipped while a button is held so the layout never changes under a drag; the next timer
        // tick or a view change starts it again.
        if (busy || closed || mouseHeld)
            return;
        motion.Suspend();
        busy = true;
        // The reset request is consumed here and put back if the run is abandoned, so it is not
        // lost.
        var reset = resetRequested;
        resetRequested = false;
        var revision = viewRevision;
        var mode = Mode;
        var hopLimit = (int)neighborhoodHops.Value;
        var selection = selected;
        try
        {
            var snapshot = await Task.Run(() => cluster.GetNetworkTopology());
            // After the await the form may be closing, a drag may have begun, or the view may have
            // changed; any of these abandons the result.
            if (closed || mouseHeld || revision != viewRevision)
            {
                resetRequested |= reset;
                return;
            }
            var projection = NetworkMapView.Create(snapshot, mode, selection, hopLimit);
            // The mode is part of the signature, so switching mode never reuses the previous
            // graph.
            var next = mode + "|" + NetworkMapGraph.Signature(projection.Nodes, projection.Links);
            // Same structure as the drawn graph: node data is updated in place, edges are rerouted
            // if any node changed, and each edge takes fresh data from the link with the same
            // endpoints in either direction.
            if (!reset && viewer.Graph is not null && signature == next)
            {
                var changed = false;
                foreach (var node in projection.Nodes)
                    changed |= NetworkMapGraph.UpdateNode(viewer.Graph.FindNode(node.Callsign), node);
                if (changed)
                    NetworkMapGraph.Reroute(viewer.Graph);
                foreach (var edge in viewer.Graph.Edges)
                {
                    var old = (ArcEngine.NetworkTopologyLink)edge.UserData;
                    var current = projection.Links.First(e => (e.Source == old.Source && e.Target == old.Target) ||
                        (e.Source == old.Target && e.Target == old.Source));
                    NetworkMapGraph.UpdateEdge(edge, current);
                }
                viewer.Invalidate();
            }
            else
            {
                // Node dragging is blocked while the replacement graph is built so no edits are
                // made to a graph about to be discarded.
                blockEditing = true;
                viewer.LayoutEditingEnabled = false;
                // Node positions are kept by id unless a reset was requested or there is no graph
                // yet; with none kept, the new graph is fitted.
                var positions = reset || viewer.Graph is null
                    ? new()
                    : viewer.Graph.Nodes.ToDictionary(n => n.Id, n => n.GeometryNode.Center);
                var transform = viewer.Transform;
                var preserve = positions.Count > 0;
                var graph = await Task.Run(() =>
                    NetworkMapGraph.Build(snapshot, positions, projection, mode == NetworkMapMode.SimplifiedNetwork));
                if (closed || mouseHeld || revision != viewRevision)
                {
                    resetRequested |= reset;
                    return;
                }
                // The camera is read again after the build because the user may have zoomed or
                // scrolled meanwhile.
                transform = viewer.Transform;
                // The graph from Build already carries its layout, so the viewer is told not to
                // compute one.
                viewer.NeedToCalculateLayout = false;
                viewer.Graph = graph;
                if (preserve) viewer.Transform = transform; else FitMap();
                signature = next;
            }
            // The snapshot and projection are committed only after the graph has been updated or
            // replaced.
            fullSnapshot = snapshot;
            shownView = projection;
            foreach (var button in graphButtons)
                button.Enabled = projection.Nodes.Length > 0;
            RefreshSearchCandidates();
            UpdateHighlights();
            SyncScrollbars();
            // The selected link is looked up again by its endpoints in either direction; if it is
            // gone, the view help is shown instead.
            if (selectedLink is not null)
            {
                var replacement = projection.Links.FirstOrDefault(e => (e.Source == selectedLink.Source && e.Target == selectedLink.Target) ||
                    (e.Source == selectedLink.Target && e.Target == selectedLink.Source));
                if (replacement is not null)
                {
                    selectedLink = replacement;
                    ShowDetails(replacement);
                }
                else
                {
                    selectedLink = null;
                    ShowViewHelp();
                }
            }
            else if (selected is not null)
            {
                var node = viewer.Graph.FindNode(selected);
                if (node is not null)
                    ShowDetails(node.UserData);
                else
                {
                    selected = null;
                    details.Text = "The selected node is no longer in the current topology.";
                }
            }
            else
                ShowViewHelp();
            // Status example: "12 nodes / 15 links shown; 3 nodes / 4 links hidden - 14:05:09
            // UTC", with suffixes for a truncated snapshot and for Simplified mode.
            status.Text = projection.Nodes.Length + " nodes / " + projection.Links.Length + " links shown; " +
                projection.HiddenNodes + " nodes / " + projection.HiddenLinks + " links hidden - " +
                snapshot.CapturedUtc.ToString("HH:mm:ss") + " UTC" +
                (snapshot.Truncated ? " - LIMITED VIEW" : "") +
                (mode == NetworkMapMode.SimplifiedNetwork ? " - DISPLAY PATHS" : "");
        }
        catch (Exception exception)
        {
            // A failed refresh keeps the previous graph and state, reports it in the status line
            // and logs the exception.
            if (!closed)
            {
                status.Text = "Refresh failed; retaining previous view";
                LogManager.GetLogger(typeof(NetworkMapWindow)).Warn("Network map refresh failed", exception);
            }
        }
        finally
        {
            if (!closed)
            {
                // Node editing is restored unless a camera gesture is in progress.
                blockEditing = false;
                viewer.LayoutEditingEnabled = !cameraGesture;
            }
            busy = false;
            UpdateMotion();
            // Runs again when a reset was requested or the view changed during this run, because
            // those requests returned early while busy was set.
            if (resetRequested || revision != viewRevision)
                if (!closed && !mouseHeld) RefreshMap();
        }
    }
}

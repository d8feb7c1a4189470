// Stand-in for Microsoft.Msagl.GraphViewerGdi (the MSAGL WinForms viewer, GViewer), which is not
// served; only the MSAGL core (AutomaticGraphLayout) is. A plain control that shows a
// Microsoft.Msagl.Drawing.Graph laid out by the core (GeometryGraph and its layout algorithm),
// painting edges, arrowheads and nodes with GDI+ through a graph-to-screen transform. It offers
// what the network map calls: the camera (Transform, ZoomF, wheel zoom, pan), hit testing and
// the object under the mouse, node dragging with edge rerouting, tooltips and saving an image.
// It has no toolbar.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Msagl.Core.Geometry.Curves;
using Microsoft.Msagl.Core.Layout;
using Microsoft.Msagl.Drawing;
using Microsoft.Msagl.Layout.Layered;
using Microsoft.Msagl.Miscellaneous;
using Microsoft.Msagl.Routing;
using DrawingNode = Microsoft.Msagl.Drawing.Node;
using DrawingEdge = Microsoft.Msagl.Drawing.Edge;
using MsaglPoint = Microsoft.Msagl.Core.Geometry.Point;

namespace Microsoft.Msagl.GraphViewerGdi
{
    public abstract class DObject : IViewerObject
    {
        protected DObject(DrawingObject drawingObject)
        {
            DrawingObject = drawingObject;
        }

        public DrawingObject DrawingObject { get; private set; }
    }

    public sealed class DNode : DObject
    {
        internal DNode(DrawingNode node) : base(node)
        {
        }
    }

    public sealed class DEdge : DObject
    {
        internal DEdge(DrawingEdge edge) : base(edge)
        {
        }
    }

    /// <summary>A label shown for a node or edge; Parent is the object it belongs to.</summary>
    public sealed class DLabel : DObject
    {
        internal DLabel(DObject parent, Microsoft.Msagl.Drawing.Label label) : base(label)
        {
            Parent = parent;
        }

        public DObject Parent { get; private set; }
    }

    public class GViewer : UserControl
    {
        private const double EdgeWallThickness = 3;
        private const double EdgeWallSeparation = 6;
        private const double EdgePathTurnAngle = Math.PI / 6;
        private const int Margin = 20;
        private readonly Canvas canvas;
        private readonly Dictionary<DrawingObject, DObject> shown = new Dictionary<DrawingObject, DObject>();
        private Graph graph;
        private PlaneTransformation transform;
        private IViewerObject underMouse;
        private DrawingNode dragged;
        private MsaglPoint dragLast;
        private bool dragMoved;
        private PlaneTransformation panFrom;
        private System.Drawing.Point panStart;

        public GViewer()
        {
            canvas = new Canvas(this) { Dock = DockStyle.Fill };
            Controls.Add(canvas);
            LayoutEditingEnabled = true;
            NeedToCalculateLayout = true;
            SaveAsImageEnabled = true;
        }

        /// <summary>The control the graph is painted on.</summary>
        public Control DrawingPanel
        {
            get { return canvas; }
        }

        /// <summary>This stand-in has no toolbar; the value is kept for callers that set it.</summary>
        public bool ToolBarIsVisible { get; set; }

        /// <summary>When set, a left-button drag on a node moves it and reroutes its edges.</summary>
        public bool LayoutEditingEnabled { get; set; }

        /// <summary>When set, a left-button drag anywhere pans the view.</summary>
        public bool PanButtonPressed { get; set; }

        /// <summary>Always false: the window-zoom tool lives on the toolbar, which this stand-in lacks.</summary>
        public bool WindowZoomButtonPressed
        {
            get { return false; }
        }

        /// <summary>When set, assigning Graph runs the core layout on its geometry first.</summary>
        public bool NeedToCalculateLayout { get; set; }

        public bool SaveAsImageEnabled { get; set; }

        /// <summary>MSAGL's own file format is not written by this stand-in.</summary>
        public bool SaveAsMsaglEnabled { get; set; }

        /// <summary>Vector formats are not written by this stand-in.</summary>
        public bool SaveInVectorFormatEnabled { get; set; }

        /// <summary>Paints the canvas around (and under a transparent) graph.</summary>
        public Brush OutsideAreaBrush { get; set; }

        /// <summary>Raised when the camera changes.</summary>
        public event EventHandler ViewChangeEvent;

        public event EventHandler ObjectUnderMouseCursorChanged;

        public Graph Graph
        {
            get { return graph; }
            set
            {
                graph = value;
                shown.Clear();
                dragged = null;
                SetUnderMouse(null);
                if (graph != null)
                {
                    // Node sizes come from Label.Width and Label.Height as the caller set them,
                    // with 1 by 1 when they are unset. The real viewer measures each label's text
                    // with its font before layout.
                    if (graph.GeometryGraph == null)
                        graph.CreateGeometryGraph();
                    if (NeedToCalculateLayout)
                        LayoutHelpers.CalculateLayout(graph.GeometryGraph, graph.LayoutAlgorithmSettings ?? new SugiyamaLayoutSettings(), null, null);
                    graph.GeometryGraph.UpdateBoundingBox();
                }
                Transform = graph == null ? null : Fit();
            }
        }

        /// <summary>Graph coordinates to DrawingPanel client pixels (graph Y points up).</summary>
        public PlaneTransformation Transform
        {
            get { return transform; }
            set
            {
                transform = value;
                canvas.Invalidate();
                ViewChangeEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Scale relative to the scale that fits the whole graph; set zooms around the panel centre.</summary>
        public double ZoomF
        {
            get { return transform == null ? 1 : transform[0, 0] / FitScale(); }
            set
            {
                if (graph == null || transform == null || value <= 0)
                    return;
                var centre = new MsaglPoint(canvas.ClientSize.Width / 2.0, canvas.ClientSize.Height / 2.0);
                ZoomAround(centre, value * FitScale());
            }
        }

        public IViewerObject ObjectUnderMouseCursor
        {
            get { return underMouse; }
        }

        /// <summary>The node or edge at a DrawingPanel client point, or null.</summary>
        public object GetObjectAt(System.Drawing.Point point)
        {
            if (graph == null || graph.GeometryGraph == null || transform == null)
                return null;
            var at = transform.Inverse * new MsaglPoint(point.X, point.Y);
            foreach (var node in graph.Nodes.Reverse())
                if (node.GeometryNode != null && node.GeometryNode.BoundingBox.Contains(at))
                    return Shown(node);
            var tolerance = 4 / Math.Max(1e-6, Math.Abs(transform[0, 0]));
            foreach (var edge in graph.Edges)
            {
                var points = EdgePoints(edge);
                for (var i = 1; i < points.Length; i++)
                    if (Distance(at, points[i - 1], points[i]) <= tolerance)
                        return Shown(edge);
            }
            return null;
        }

        public void SetToolTip(ToolTip toolTip, string tip)
        {
            toolTip.SetToolTip(canvas, tip);
        }

        /// <summary>Asks for a file and saves the whole graph as a bitmap image at the current scale.</summary>
        public void SaveButtonPressed()
        {
            if (!SaveAsImageEnabled || graph == null || graph.GeometryGraph == null)
                return;
            using (var dialog = new SaveFileDialog { Title = "Save Graph Image", Filter = "PNG image (*.png)|*.png|Bitmap (*.bmp)|*.bmp|JPEG image (*.jpg)|*.jpg|GIF image (*.gif)|*.gif", FileName = "graph.png" })
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                    return;
                var box = graph.GeometryGraph.BoundingBox;
                // The current zoom is kept, limited so the image stays under 64 megapixels.
                var scale = Math.Abs(transform == null ? 1 : transform[0, 0]);
                scale = Math.Min(scale, Math.Sqrt(64e6 / Math.Max(1, (box.Width + 2 * Margin) * (box.Height + 2 * Margin))));
                var width = Math.Max(1, (int)Math.Ceiling(box.Width * scale) + 2 * Margin);
                var height = Math.Max(1, (int)Math.Ceiling(box.Height * scale) + 2 * Margin);
                var camera = new PlaneTransformation(scale, 0, Margin - scale * box.Left, 0, -scale, Margin + scale * box.Top);
                using (var bitmap = new Bitmap(width, height))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        if (OutsideAreaBrush != null) graphics.FillRectangle(OutsideAreaBrush, 0, 0, width, height);
                        else graphics.Clear(canvas.BackColor);
                        Paint(graphics, camera);
                    }
                    var extension = System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant();
                    var format = extension == ".bmp" ? ImageFormat.Bmp : extension == ".jpg" || extension == ".jpeg" ? ImageFormat.Jpeg : extension == ".gif" ? ImageFormat.Gif : ImageFormat.Png;
                    bitmap.Save(dialog.FileName, format);
                }
            }
        }

        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            canvas.Invalidate();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            canvas.Invalidate();
        }

        private DObject Shown(DrawingObject drawingObject)
        {
            DObject viewed;
            if (!shown.TryGetValue(drawingObject, out viewed))
            {
                viewed = drawingObject is DrawingNode ? (DObject)new DNode((DrawingNode)drawingObject) : new DEdge((DrawingEdge)drawingObject);
                shown.Add(drawingObject, viewed);
            }
            return viewed;
        }

        private void SetUnderMouse(IViewerObject value)
        {
            if (ReferenceEquals(value, underMouse))
                return;
            underMouse = value;
            ObjectUnderMouseCursorChanged?.Invoke(this, EventArgs.Empty);
        }

        private double FitScale()
        {
            if (graph == null || graph.GeometryGraph == null)
                return 1;
            var box = graph.GeometryGraph.BoundingBox;
            return Math.Min(Math.Max(1, canvas.ClientSize.Width - 2 * Margin) / Math.Max(1, box.Width),
                Math.Max(1, canvas.ClientSize.Height - 2 * Margin) / Math.Max(1, box.Height));
        }

        private PlaneTransformation Fit()
        {
            var box = graph.GeometryGraph.BoundingBox;
            var scale = FitScale();
            return new PlaneTransformation(scale, 0, canvas.ClientSize.Width / 2.0 - scale * box.Center.X,
                0, -scale, canvas.ClientSize.Height / 2.0 + scale * box.Center.Y);
        }

        /// <summary>Sets a new scale, keeping the graph point under the given screen point in place.</summary>
        private void ZoomAround(MsaglPoint screen, double scale)
        {
            var at = transform.Inverse * screen;
            Transform = new PlaneTransformation(scale, 0, screen.X - scale * at.X, 0, -scale, screen.Y + scale * at.Y);
        }

        private void CanvasMouseWheel(MouseEventArgs e)
        {
            if (graph != null && transform != null && e.Delta != 0)
            {
                var zoom = Math.Max(.01, Math.Min(100, ZoomF * Math.Pow(1.1, e.Delta / 120.0)));
                ZoomAround(new MsaglPoint(e.X, e.Y), zoom * FitScale());
            }
            OnMouseWheel(e);
        }

        private void CanvasMouseDown(MouseEventArgs e)
        {
            OnMouseDown(e);
            if (e.Button != MouseButtons.Left || graph == null || transform == null)
                return;
            if (PanButtonPressed)
            {
                panFrom = transform;
                panStart = e.Location;
                return;
            }
            var hit = GetObjectAt(e.Location) as DObject;
            if (LayoutEditingEnabled && hit != null && hit.DrawingObject is DrawingNode)
            {
                dragged = (DrawingNode)hit.DrawingObject;
                dragLast = transform.Inverse * new MsaglPoint(e.X, e.Y);
                dragMoved = false;
                canvas.Capture = true;
            }
        }

        private void CanvasMouseMove(MouseEventArgs e)
        {
            OnMouseMove(e);
            if (panFrom != null)
            {
                Transform = new PlaneTransformation(panFrom[0, 0], panFrom[0, 1], panFrom[0, 2] + e.X - panStart.X,
                    panFrom[1, 0], panFrom[1, 1], panFrom[1, 2] + e.Y - panStart.Y);
                return;
            }
            if (dragged != null && transform != null)
            {
                var at = transform.Inverse * new MsaglPoint(e.X, e.Y);
                dragged.GeometryNode.Center = dragged.GeometryNode.Center + (at - dragLast);
                dragLast = at;
                dragMoved = true;
                // While dragging, the node's edges are drawn straight; they are routed properly
                // when the button is released.
                foreach (var edge in graph.Edges.Where(x => x.Source == dragged.Id || x.Target == dragged.Id))
                    StraightEdge(edge);
                canvas.Invalidate();
                return;
            }
            SetUnderMouse(GetObjectAt(e.Location) as IViewerObject);
        }

        private void CanvasMouseUp(MouseEventArgs e)
        {
            panFrom = null;
            if (dragged != null)
            {
                var moved = dragMoved;
                dragged = null;
                canvas.Capture = false;
                if (moved)
                {
                    new SplineRouter(graph.GeometryGraph, EdgeWallThickness, EdgeWallSeparation, EdgePathTurnAngle).Run();
                    graph.GeometryGraph.UpdateBoundingBox();
                    canvas.Invalidate();
                    ViewChangeEvent?.Invoke(this, EventArgs.Empty);
                }
            }
            OnMouseUp(e);
        }

        /// <summary>A straight edge from border to border of its two node boxes.</summary>
        private void StraightEdge(DrawingEdge edge)
        {
            if (edge.GeometryEdge == null)
                return;
            var source = edge.GeometryEdge.Source;
            var target = edge.GeometryEdge.Target;
            edge.GeometryEdge.Curve = new LineSegment(Border(source, target.Center), Border(target, source.Center));
        }

        private static MsaglPoint Border(Core.Layout.Node node, MsaglPoint toward)
        {
            var box = node.BoundingBox;
            var centre = node.Center;
            var d = toward - centre;
            var tx = Math.Abs(d.X) < 1e-9 ? double.MaxValue : box.Width / 2 / Math.Abs(d.X);
            var ty = Math.Abs(d.Y) < 1e-9 ? double.MaxValue : box.Height / 2 / Math.Abs(d.Y);
            var t = Math.Min(1, Math.Min(tx, ty));
            return centre + d * t;
        }

        private static double Distance(MsaglPoint p, MsaglPoint a, MsaglPoint b)
        {
            var ab = b - a;
            var length = ab.X * ab.X + ab.Y * ab.Y;
            var t = length < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / length));
            var closest = a + ab * t;
            return (p - closest).Length;
        }

        /// <summary>The edge as a polyline in graph coordinates.</summary>
        private MsaglPoint[] EdgePoints(DrawingEdge edge)
        {
            var curve = edge.GeometryEdge == null ? null : edge.GeometryEdge.Curve;
            if (curve == null)
            {
                var source = graph.FindNode(edge.Source);
                var target = graph.FindNode(edge.Target);
                if (source == null || target == null || source.GeometryNode == null || target.GeometryNode == null)
                    return new MsaglPoint[0];
                return new[] { source.GeometryNode.Center, target.GeometryNode.Center };
            }
            if (curve is LineSegment)
                return new[] { curve.Start, curve.End };
            // A curved edge is sampled into 48 straight pieces for both drawing and hit testing.
            // The real viewer draws the curve's own segments.
            const int steps = 48;
            var points = new MsaglPoint[steps + 1];
            for (var i = 0; i <= steps; i++)
                points[i] = curve[curve.ParStart + (curve.ParEnd - curve.ParStart) * i / steps];
            return points;
        }

        private static System.Drawing.Color ToGdiColor(Microsoft.Msagl.Drawing.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>Paints the graph through the camera: background, edges, then nodes on top.</summary>
        internal void Paint(Graphics graphics, PlaneTransformation camera)
        {
            if (graph == null || graph.GeometryGraph == null || camera == null)
                return;
            var state = graphics.Save();
            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var matrix = new Matrix((float)camera[0, 0], (float)camera[1, 0], (float)camera[0, 1], (float)camera[1, 1], (float)camera[0, 2], (float)camera[1, 2]))
                    graphics.MultiplyTransform(matrix);
                var box = graph.GeometryGraph.BoundingBox;
                if (graph.Attr.BackgroundColor.A > 0)
                    using (var back = new SolidBrush(ToGdiColor(graph.Attr.BackgroundColor)))
                        graphics.FillRectangle(back, (float)box.Left, (float)box.Bottom, (float)box.Width, (float)box.Height);
                foreach (var edge in graph.Edges)
                    PaintEdge(graphics, edge);
                foreach (var node in graph.Nodes)
                {
                    if (node.GeometryNode == null)
                        continue;
                    if (node.DrawNodeDelegate == null || !node.DrawNodeDelegate(node, graphics))
                        PaintNode(graphics, node);
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        private void PaintEdge(Graphics graphics, DrawingEdge edge)
        {
            var points = EdgePoints(edge);
            if (points.Length < 2)
                return;
            var line = points.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
            using (var pen = new Pen(ToGdiColor(edge.Attr.Color), (float)edge.Attr.LineWidth))
            {
                if (edge.Attr.Styles.Contains(Style.Dashed)) pen.DashStyle = DashStyle.Dash;
                else if (edge.Attr.Styles.Contains(Style.Dotted)) pen.DashStyle = DashStyle.Dot;
                graphics.DrawLines(pen, line);
            }
            using (var brush = new SolidBrush(ToGdiColor(edge.Attr.Color)))
            {
                if (edge.Attr.ArrowheadAtTarget == ArrowStyle.Normal)
                    Arrowhead(graphics, brush, points[points.Length - 1], points[points.Length - 2], edge.Attr.LineWidth);
                if (edge.Attr.ArrowheadAtSource == ArrowStyle.Normal)
                    Arrowhead(graphics, brush, points[0], points[1], edge.Attr.LineWidth);
            }
        }

        /// <summary>A filled triangle with its tip on the line's end, pointing away from the given inner point.</summary>
        private static void Arrowhead(Graphics graphics, Brush brush, MsaglPoint tip, MsaglPoint inner, double lineWidth)
        {
            var direction = tip - inner;
            if (direction.Length < 1e-9)
                return;
            direction = direction / direction.Length;
            var length = 8 + 2 * lineWidth;
            var baseCentre = tip - direction * length;
            var side = new MsaglPoint(-direction.Y, direction.X) * (length * 0.4);
            var a = baseCentre + side;
            var b = baseCentre - side;
            graphics.FillPolygon(brush, new[] { new PointF((float)tip.X, (float)tip.Y), new PointF((float)a.X, (float)a.Y), new PointF((float)b.X, (float)b.Y) });
        }

        /// <summary>
        /// Every node is drawn as its bounding rectangle, whatever its boundary curve is. The real
        /// viewer draws the node's own shape.
        /// </summary>
        private static void PaintNode(Graphics graphics, DrawingNode node)
        {
            var box = node.GeometryNode.BoundingBox;
            var centre = node.GeometryNode.Center;
            var rectangle = new RectangleF((float)box.Left, (float)box.Bottom, (float)box.Width, (float)box.Height);
            if (node.Attr.FillColor.A > 0)
                using (var fill = new SolidBrush(ToGdiColor(node.Attr.FillColor)))
                    graphics.FillRectangle(fill, rectangle);
            using (var pen = new Pen(ToGdiColor(node.Attr.Color), (float)node.Attr.LineWidth))
                graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
            if (string.IsNullOrEmpty(node.LabelText))
                return;
            var state = graphics.Save();
            try
            {
                // Text is drawn upright: Y is mirrored about the node centre first.
                using (var flip = new Matrix(1, 0, 0, -1, 0, (float)(2 * centre.Y)))
                    graphics.MultiplyTransform(flip);
                var style = System.Drawing.FontStyle.Regular;
                if ((node.Label.FontStyle & Microsoft.Msagl.Drawing.FontStyle.Bold) != 0) style |= System.Drawing.FontStyle.Bold;
                if ((node.Label.FontStyle & Microsoft.Msagl.Drawing.FontStyle.Italic) != 0) style |= System.Drawing.FontStyle.Italic;
                using (var font = new Font(node.Label.FontName ?? "Arial", (float)Math.Max(1, node.Label.FontSize), style))
                using (var brush = new SolidBrush(ToGdiColor(node.Label.FontColor)))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    graphics.DrawString(node.LabelText, font, brush, rectangle, format);
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// The drawing surface; its Paint event follows the graph painting. The graph is painted
        /// into a bitmap first and then copied, which also keeps text drawn through the flipped
        /// graph transform visible where the screen surface would drop it (libgdiplus). Handlers
        /// on its own mouse events run first; the viewer then acts and raises its events.
        /// </summary>
        private sealed class Canvas : Control
        {
            private readonly GViewer viewer;
            private Bitmap buffer;

            internal Canvas(GViewer viewer)
            {
                this.viewer = viewer;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var size = ClientSize;
                if (size.Width > 0 && size.Height > 0)
                {
                    if (buffer == null || buffer.Size != size)
                    {
                        if (buffer != null) buffer.Dispose();
                        buffer = new Bitmap(size.Width, size.Height);
                    }
                    using (var graphics = Graphics.FromImage(buffer))
                    {
                        if (viewer.OutsideAreaBrush != null) graphics.FillRectangle(viewer.OutsideAreaBrush, ClientRectangle);
                        else graphics.Clear(BackColor);
                        if (viewer.graph != null && viewer.transform == null)
                            viewer.transform = viewer.Fit();
                        viewer.Paint(graphics, viewer.transform);
                    }
                    e.Graphics.DrawImageUnscaled(buffer, 0, 0);
                }
                base.OnPaint(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                viewer.CanvasMouseDown(e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                viewer.CanvasMouseMove(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                viewer.CanvasMouseUp(e);
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                viewer.OnMouseClick(e);
            }

            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                viewer.OnMouseDoubleClick(e);
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                viewer.CanvasMouseWheel(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                viewer.SetUnderMouse(null);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && buffer != null)
                {
                    buffer.Dispose();
                    buffer = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}

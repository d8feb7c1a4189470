/*
 * Builds an MSAGL drawing graph of the cluster network topology and supplies the camera arithmetic
 * used to show it. Build turns a snapshot, or a filtered view of it, into nodes and edges styled
 * by UpdateNode and UpdateEdge. It then either runs the MDS layout or reuses saved centres,
 * spiralling unplaced nodes into free space and routing the connectors. Signature compares
 * topologies by content only, while UpdateNode, UpdateEdge, the Highlight overloads and Reroute
 * adjust an existing graph in place. Center, Pan, Fit and ScrollRange derive PlaneTransformation
 * cameras and scroll ranges; Fit flips Y, which is why DrawNode mirrors its text.
 */
using ArcEngine;
using Microsoft.Msagl.Core.Geometry;
using Microsoft.Msagl.Core.Geometry.Curves;
using Microsoft.Msagl.Core.Layout;
using Microsoft.Msagl.Drawing;
using Microsoft.Msagl.Layout.MDS;
using Microsoft.Msagl.Miscellaneous;
using Microsoft.Msagl.Routing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Color = Microsoft.Msagl.Drawing.Color;
using Point = Microsoft.Msagl.Core.Geometry.Point;
using Rectangle = Microsoft.Msagl.Core.Geometry.Rectangle;

namespace ArcServer.ArcForms
{
    internal static class NetworkMapGraph
    {
        /// <summary>The node outline is exactly the rendered label rectangle plus
        /// margins, so there is no dead blank margin around the text.</summary>
        internal const double HorizontalPadding = 5;
        /// <summary>
        /// Added twice to the label height, so a label 34 high gives an outline 40 high; Build and
        /// UpdateNode must use the same sum or UpdateNode would see a size change on every call.
        /// </summary>
        internal const double VerticalPadding = 3;

        /// <summary>
        /// These three router settings are passed to SplineRouter by both Reroute and Build, so a
        /// rerouted graph matches a freshly built one.
        /// </summary>
        private const double _edgeWallThickness = 3;
        private const double _edgeWallSeparation = 6;
        private const double _edgePathTurnAngle = 0.5235987755982988;

        /// <summary>The recentring transform: the given graph point is mapped to
        /// the viewport centre while keeping the camera's scale.</summary>
        internal static PlaneTransformation Center(PlaneTransformation camera, Point center, int width, int height)
        {
            // The new translation is chosen so that the linear part applied to center, plus the
            // translation, lands on the viewport middle. With scale 2, no rotation, center (10,5)
            // and an 800-wide view, tx = 400 - 20 = 380, and 2*10 + 380 = 400. With the Y scale of
            // -2 from Fit and a height of 600, ty = 300 + 10 = 310, and -10 + 310 = 300.
            return new PlaneTransformation(
                camera[0, 0], camera[0, 1], width / 2.0 - camera[0, 0] * center.X - camera[0, 1] * center.Y,
                camera[1, 0], camera[1, 1], height / 2.0 - camera[1, 0] * center.X - camera[1, 1] * center.Y);
        }

        /// <summary>Translates the view by the given screen offsets, keeping the
        /// camera's scale.</summary>
        internal static PlaneTransformation Pan(PlaneTransformation camera, double dx, double dy)
        {
            // Only the translation column changes, so zoom and the Y flip survive the pan.
            return new PlaneTransformation(camera[0, 0], camera[0, 1], camera[0, 2] + dx,
                                           camera[1, 0], camera[1, 1], camera[1, 2] + dy);
        }

        /// <summary>The camera that shows the whole graph: uniform scale with 20px
        /// of margin on every side, centred.</summary>
        internal static PlaneTransformation Fit(Rectangle bounds, int width, int height)
        {
            const double margin = 20;
            // Each Math.Max(1, ...) keeps the divisor and viewport span positive, so an empty or
            // zero-size graph or a tiny window gives a finite scale. Example: bounds 400x200 in an
            // 840x440 view gives min(800/400, 400/200) = 2.
            var scale = Math.Min(Math.Max(1, width - 2 * margin) / Math.Max(1, bounds.Width),
                                 Math.Max(1, height - 2 * margin) / Math.Max(1, bounds.Height));
            // The Y scale is negative, so graph Y grows upward on screen. The translations put
            // bounds.Center at the viewport centre: x = 2*cx + (420 - 2*cx) = 420.
            return new PlaneTransformation(scale, 0, width / 2.0 - scale * bounds.Center.X,
                                           0, -scale, height / 2.0 + scale * bounds.Center.Y);
        }

        /// <summary>ScrollBar (minimum, maximum, value) over the graph content and
        /// the camera translation, with a 40px margin on each side of the content.
        /// Values are clamped to guard against overflow.</summary>
        internal static int[] ScrollRange(double start, double end, int size, double translation)
        {
            // Any non-finite input yields a range exactly one viewport wide, starting at zero with
            // value zero.
            if (double.IsNaN(start) || double.IsInfinity(start) || double.IsNaN(end) ||
                double.IsInfinity(end) || double.IsNaN(translation) || double.IsInfinity(translation))
            {
                return new[] { 0, Math.Max(1, size) - 1, 0 };
            }

            size = Math.Max(1, size);
            // Limits every result to plus or minus one billion before the cast to int, so huge
            // coordinates cannot overflow the int conversion.
            Func<double, int> clamp = v => (int)Math.Max(-1e9, Math.Min(1e9, v));
            // The range always covers both the padded content and the currently visible span, so
            // scrolling past the content does not clamp the view back. Example: start 0, end 1000,
            // size 500, translation -100 gives minimum min(-40, 100) = -40 and maximum max(1040,
            // 600) - 1 = 1039.
            var minimum = clamp(Math.Floor(Math.Min(start - 40, -translation)));
            var maximum = clamp(Math.Ceiling(Math.Max(end + 40, size - translation)) - 1);
            // The value is the content coordinate at the viewport's leading edge, held between
            // minimum and maximum - size + 1; in the example that is max(-40, min(540, 100)) =
            // 100.
            var value = Math.Max(minimum, Math.Min(maximum - size + 1, clamp(Math.Round(-translation))));
            return new[] { minimum, maximum, value };
        }

        /// <summary>Content signature (node callsigns and undirected links) used
        /// to detect appearance-only updates that can be diffed instead of rebuilt.</summary>
        internal static string Signature(NetworkTopologySnapshot snapshot)
        {
            return Signature(snapshot.Nodes, snapshot.Links);
        }

        internal static string Signature(NetworkTopologyNode[] nodes, NetworkTopologyLink[] links)
        {
            // Callsigns are sorted, and each link is written with its ordinally smaller endpoint
            // first, so order and link direction do not affect the result. Nodes B, A and a link B
            // to A both give "A;B|A^B". Duplicate links appear twice.
            return string.Join(";", nodes.Select(n => n.Callsign).OrderBy(c => c)) + "|" +
                string.Join(";", links.Select(e => string.CompareOrdinal(e.Source, e.Target) < 0
                    ? e.Source + "^" + e.Target : e.Target + "^" + e.Source).OrderBy(c => c));
        }

        private static string CountText(NetworkTopologyNode data)
        {
            // A spot source shows only that text; otherwise a local node gets a prefix, e.g. "This
            // node | Users: 3", and a missing count reads "unknown".
            return data.SpotSource ? "Local-only spot source" :
                (data.Local ? "This node | " : "") + "Users: " + (data.UserCount.HasValue ? data.UserCount.Value.ToString() : "unknown");
        }

        /// <summary>Refreshes a node's DrawingObject/attribute state and resets
        /// the geometry node's outline to the rectangle implied by the new label,
        /// so a count change updates its size without a layout pass.</summary>
        internal static bool UpdateNode(Microsoft.Msagl.Drawing.Node node, NetworkTopologyNode data)
        {
            node.UserData = data;
            // The first line falls back to the callsign when there is no display name; the second
            // is the count text.
            node.LabelText = (data.DisplayName ?? data.Callsign) + "\n" + CountText(data);
            node.Label.FontColor = Color.White;
            node.Label.FontName = "Segoe UI";
            node.Label.FontSize = 12;
            node.Label.FontStyle = Microsoft.Msagl.Drawing.FontStyle.Bold;
            // A 1x1 bitmap supplies a Graphics object purely for measuring text. The fonts here
            // must match the ones DrawNode uses, or painted text will not fit the outline.
            using (var bitmap = new Bitmap(1, 1))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var nameFont = new Font(node.Label.FontName, 12, System.Drawing.FontStyle.Bold))
            using (var countFont = new Font(node.Label.FontName, 10, System.Drawing.FontStyle.Regular))
            {
                // The width is that of the wider of the two lines, rounded up. The height is the
                // sum of both font heights plus 2, which equals the two text rows DrawNode lays
                // out.
                node.Label.Width = Math.Ceiling(Math.Max(
                    graphics.MeasureString(data.DisplayName ?? data.Callsign, nameFont).Width,
                    graphics.MeasureString(CountText(data), countFont).Width));
                node.Label.Height = Math.Ceiling(nameFont.GetHeight(graphics) + countFont.GetHeight(graphics) + 2);
            }
            node.DrawNodeDelegate = DrawNode;
            node.Attr.FillColor = NodeColor(data);
            node.Attr.Color = new Color(102, 123, 140);
            // Before CreateGeometryGraph there is no geometry node, so only the drawing attributes
            // are refreshed and the result is false.
            if (node.GeometryNode == null)
            {
                return false;
            }
            var width = node.Label.Width + HorizontalPadding * 2;
            var height = node.Label.Height + VerticalPadding * 2;
            var box = node.GeometryNode.BoundingBox;
            // A size change under 0.001 in both dimensions counts as unchanged and keeps the
            // current outline, returning false.
            if (Math.Abs(box.Width - width) < 1e-3 && Math.Abs(box.Height - height) < 1e-3)
            {
                return false;
            }
            // The new outline is built around the node's current centre, so its position is kept.
            // Connectors routed against the old outline are not recomputed here; Reroute does
            // that.
            node.GeometryNode.BoundaryCurve = CurveFactory.CreateRectangleWithRoundedCorners(
                width, height, 5, 5, node.GeometryNode.Center);
            return true;
        }

        private static System.Drawing.Color PaintColor(Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private static System.Drawing.Color Shade(System.Drawing.Color color, double amount)
        {
            // A positive amount blends each channel toward 255, and a negative amount scales it
            // toward 0; truncation follows. With a channel of 100, 0.16 gives 100 + 155*0.16 =
            // 124, and -0.12 gives 88.
            Func<byte, int> shade = (c) => (int)Math.Max(0, Math.Min(255,
                amount >= 0 ? c + (255 - c) * amount : c * (1 + amount)));
            return System.Drawing.Color.FromArgb(color.A, shade(color.R), shade(color.G), shade(color.B));
        }

        private static GraphicsPath RoundedPath(RectangleF box)
        {
            var path = new GraphicsPath();
            // This is the diameter of each corner arc, capped at 10 and at the shorter side so
            // that small boxes still produce a valid path.
            var radius = Math.Min(10.0f, Math.Min(box.Width, box.Height));
            // The four arcs go clockwise from the top-left corner; CloseFigure adds the straight
            // left edge back to the start.
            path.AddArc(box.Left, box.Top, radius, radius, 180, 90);
            path.AddArc(box.Right - radius, box.Top, radius, radius, 270, 90);
            path.AddArc(box.Right - radius, box.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(box.Left, box.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>Cheap per-node highlight cued by hover/selection events;
        /// takes effect on the next repaint without touching routed geometry.</summary>
        internal static void Highlight(Microsoft.Msagl.Drawing.Node node, bool selected, bool hovered)
        {
            // The unselected, unhovered colour is the same outline colour UpdateNode sets, so
            // clearing both flags restores the normal look.
            node.Attr.Color = selected ? new Color(119, 202, 245) :
                              hovered ? new Color(190, 213, 228) : new Color(102, 123, 140);
            node.Attr.LineWidth = selected ? 2 : hovered ? 1.5 : 1;
        }

        /// <summary>Custom node paint: a soft drop shadow, a subtle vertical
        /// gradient with a glossy top lip, then the label. The MSAGL node
        /// boundary stays a plain rectangle, so connector routing is unaffected.</summary>
        private static bool DrawNode(Microsoft.Msagl.Drawing.Node node, object surface)
        {
            var graphics = (System.Drawing.Graphics)surface;
            var data = (NetworkTopologyNode)node.UserData;
            var box = node.GeometryNode.BoundingBox;
            var center = node.GeometryNode.Center;
            // The label is drawn after flipping Y around the node centre; the
            // saved state is restored afterwards for whatever is drawn next.
            var state = graphics.Save();
            try
            {
                // Graph coordinates grow upward, so the rectangle starts at box.Bottom and extends
                // up to box.Top.
                var fill = new RectangleF((float)box.Left, (float)box.Bottom, (float)box.Width, (float)box.Height);
                var shadow = fill;
                // The shadow is shifted 2 units right and 2 units toward lower graph Y.
                shadow.Offset(2, -2);
                using (var shadowPath = RoundedPath(shadow))
                using (var shadowBrush = new SolidBrush(System.Drawing.Color.FromArgb(55, 0, 0, 0)))
                {
                    graphics.FillPath(shadowBrush, shadowPath);
                }
                var baseColor = PaintColor(node.Attr.FillColor);
                using (var fillPath = RoundedPath(fill))
                using (var brush = new LinearGradientBrush(fill, Shade(baseColor, -0.12), Shade(baseColor, 0.16), LinearGradientMode.Vertical))
                using (var pen = new Pen(PaintColor(node.Attr.Color), (float)node.Attr.LineWidth))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.FillPath(brush, fillPath);
                    graphics.DrawPath(pen, fillPath);
                }
                using (var glossPen = new Pen(System.Drawing.Color.FromArgb(48, 255, 255, 255), 1))
                {
                    // fill.Bottom equals box.Top in graph coordinates, so this faint line sits
                    // just inside the upper edge, inset 6 on each side.
                    graphics.DrawLine(glossPen, fill.Left + 6, fill.Bottom - 1, fill.Right - 6, fill.Bottom - 1);
                }
                // The matrix maps y to 2*center.Y - y, mirroring about the node centre. This keeps
                // the centre fixed, so the text rectangles below can be placed relative to it.
                using (var flip = new Matrix(1, 0, 0, -1, 0, (float)(2 * center.Y)))
                {
                    graphics.MultiplyTransform(flip);
                }
                using (var nameFont = new Font(node.Label.FontName, 12, System.Drawing.FontStyle.Bold))
                using (var countFont = new Font(node.Label.FontName, 10, System.Drawing.FontStyle.Regular))
                using (var brush = new SolidBrush(PaintColor(node.Label.FontColor)))
                // Mono's text drawn under the map's zoom can come out wider than measured; off Windows the line is not wrapped.
                using (var format = new StringFormat { Alignment = StringAlignment.Center, FormatFlags = Environment.OSVersion.Platform != PlatformID.Win32NT ? StringFormatFlags.NoWrap : 0 })
                {
                    // The two text rows are stacked from the label's top-left in the mirrored
                    // space, each as tall as its font plus 2, the same total that UpdateNode
                    // measured.
                    var left = (float)(center.X - node.Label.Width / 2);
                    var top = (float)(center.Y - node.Label.Height / 2);
                    graphics.DrawString(data.DisplayName ?? data.Callsign, nameFont, brush,
                        new RectangleF(left, top, (float)node.Label.Width, nameFont.GetHeight(graphics) + 2), format);
                    graphics.DrawString(CountText(data), countFont, brush,
                        new RectangleF(left, top + nameFont.GetHeight(graphics) + 2, (float)node.Label.Width, countFont.GetHeight(graphics) + 2), format);
                }
                return true;
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>Re-runs MSAGL's connector routing over the (mutated) geometry
        /// graph and refreshes the graph bounds.</summary>
        internal static void Reroute(Microsoft.Msagl.Drawing.Graph graph)
        {
            // A new router runs over the whole geometry graph. The bounding box is refreshed
            // afterwards, because Fit and ScrollRange read the graph bounds.
            new SplineRouter(graph.GeometryGraph, _edgeWallThickness,
                _edgeWallSeparation, _edgePathTurnAngle).Run();
            graph.GeometryGraph.UpdateBoundingBox();
        }

        internal static Color NodeColor(NetworkTopologyNode data)
        {
            if (data.SpotSource)
            {
                return new Color(40, 90, 110);
            }

            // The port is whatever follows the first colon of Identity, so "host:5960" gives
            // "5960", and an identity without a colon gives an empty port. Both strings are
            // upper-cased, so the software checks ignore case.
            var software = (data.Software ?? "").ToUpperInvariant();
            var parts = (data.Identity ?? "").ToUpperInvariant().Split(':');
            var port = parts.Length > 1 ? parts[1] : "";
            // The checks run in order and the first match wins. For example, "ARC6.6.2" returns
            // DarkGreen here even though it also contains "ARC6".
            if (data.Local || port == "5960" || software.Contains("ARC6.6") || software.Contains("6.6."))
            {
                return Color.DarkGreen;
            }
            if (software.Contains("ARC4") || software.Contains("4."))
            {
                return new Color(130, 75, 30);
            }
            if (port == "5499" || software.Contains("ARC6") || software.Contains("6.0."))
            {
                return new Color(35, 85, 135);
            }
            if (software.Contains("DXSPIDER") || port == "5455" || port == "5457")
            {
                return new Color(90, 55, 135);
            }
            if (software.Contains("CC-CLUSTER") || port == "3397")
            {
                return new Color(0, 100, 110);
            }
            return Color.DimGray;
        }

        /// <summary>Refreshes a connector's direction indicators and line weight
        /// from the link's confirmed direct path, without touching its
        /// geometry. Links that are not direct are drawn dashed.</summary>
        internal static void UpdateEdge(Microsoft.Msagl.Drawing.Edge edge, NetworkTopologyLink data)
        {
            edge.UserData = data;
            edge.Attr.Color = data.Direct ? new Color(143, 184, 204) : new Color(103, 130, 149);
            // The arrowhead is drawn at the end that did not initiate the link, so it points away
            // from the initiator. Using edge.Source and edge.Target keeps this right when Build
            // has reversed the edge.
            edge.Attr.ArrowheadAtSource = data.Direct && data.InitiatedBy == edge.Target ? ArrowStyle.Normal : ArrowStyle.None;
            edge.Attr.ArrowheadAtTarget = data.Direct && data.InitiatedBy == edge.Source ? ArrowStyle.Normal : ArrowStyle.None;
            // The width compares against the link's own endpoints, so it does not depend on edge
            // reversal. A direct link with a known initiating endpoint is drawn 2 wide, and any
            // other link 1 wide.
            edge.Attr.LineWidth = data.Direct && (data.InitiatedBy == data.Source || data.InitiatedBy == data.Target) ? 2 : 1;
            // The dashed style is cleared first, so a link that has become direct stops being
            // dashed when the edge is updated again.
            edge.Attr.RemoveStyle(Microsoft.Msagl.Drawing.Style.Dashed);
            if (!data.Direct)
            {
                edge.Attr.AddStyle(Microsoft.Msagl.Drawing.Style.Dashed);
            }
        }

        /// <summary>Cheap per-connector highlight, touched only by hover/selection
        /// events: avoids recomputing any MSAGL layout while the operator moves
        /// the mouse over the map.</summary>
        internal static void Highlight(Microsoft.Msagl.Drawing.Edge edge, bool selected, bool hovered)
        {
            // The base styling is reapplied from UserData first, so clearing both flags returns
            // the edge to its normal look. UserData must already hold a NetworkTopologyLink set by
            // UpdateEdge.
            UpdateEdge(edge, (NetworkTopologyLink)edge.UserData);
            if (selected)
            {
                edge.Attr.Color = new Color(119, 202, 245);
                // Math.Max keeps a base width that is already thicker than the highlight width.
                edge.Attr.LineWidth = Math.Max(2.5, edge.Attr.LineWidth);
            }
            else if (hovered)
            {
                edge.Attr.Color = new Color(190, 213, 228);
                edge.Attr.LineWidth = Math.Max(1.5, edge.Attr.LineWidth);
            }
        }

        internal static Microsoft.Msagl.Drawing.Graph Build(NetworkTopologySnapshot snapshot, Dictionary<string, Point> positions,
            NetworkMapView view = null, bool simplified = false)
        {
            var nodes = view == null ? snapshot.Nodes : view.Nodes;
            var links = view == null ? snapshot.Links : view.Links;
            // Depth is used only for a simplified build from a view.
            Dictionary<string, int> depth = simplified && view != null ? view.Depth : null;
            var graph = new Microsoft.Msagl.Drawing.Graph("Known cluster topology")
            {
                LayoutAlgorithmSettings = new MdsLayoutSettings
                {
                    RemoveOverlaps = true,
                    IterationsWithMajorization = 20
                },
                Attr = { BackgroundColor = Color.Transparent }
            };
            foreach (var data in nodes)
            {
                UpdateNode(graph.AddNode(data.Callsign), data);
            }
            foreach (var data in links)
            {
                // Each edge is oriented from the endpoint with the smaller depth to the one with
                // the larger depth. Every link endpoint therefore needs an entry in Depth, or the
                // dictionary lookup throws.
                var reversed = depth != null && depth[data.Source] > depth[data.Target];
                UpdateEdge(graph.AddEdge(reversed ? data.Target : data.Source, reversed ? data.Source : data.Target), data);
            }
            graph.CreateGeometryGraph();
            // Rounded boundaries keep routed connectors off label corners.
            foreach (var node in graph.Nodes)
            {
                // Every outline is first built at the origin. The layout or the saved positions
                // below then set the real centres.
                node.GeometryNode.BoundaryCurve = CurveFactory.CreateRectangleWithRoundedCorners(
                    node.Label.Width + HorizontalPadding * 2, node.Label.Height + VerticalPadding * 2, 5, 5, new Point(0, 0));
            }
            // With no saved positions, MDS lays out the whole graph. Otherwise nodes whose
            // callsign is a key in positions keep that centre, and the rest are placed around
            // them.
            if (positions.Count == 0)
            {
                LayoutHelpers.CalculateLayout(graph.GeometryGraph, graph.LayoutAlgorithmSettings, null, null);
            }
            else
            {
                var placed = new List<Point>();
                foreach (var node in graph.Nodes.Where(n => positions.ContainsKey(n.Id)))
                {
                    node.GeometryNode.Center = positions[node.Id];
                    placed.Add(positions[node.Id]);
                }
                foreach (var node in graph.Nodes.Where(n => !positions.ContainsKey(n.Id)))
                {
                    // The anchor is the first linked neighbour that has a saved position. Nodes
                    // placed earlier in this loop are not used as anchors, and a node with no such
                    // neighbour spirals from the origin.
                    var linked = links.Where(e => e.Source == node.Id || e.Target == node.Id).Select(e =>
                        e.Source == node.Id ? e.Target : e.Source).FirstOrDefault(positions.ContainsKey);
                    var anchor = linked == null ? new Point(0, 0) : positions[linked];
                    Point place = anchor;
                    for (int i = 1; i <= 20000; i++)
                    {
                        // Golden-angle placement spirals outward from the anchor
                        // until the node no longer overlaps a placed one.
                        var angle = i * 2.3999632297;
                        // The radius grows with the square root of the step, so i = 1 is 140 away
                        // and i = 4 is 280 away.
                        var distance = 140 * Math.Sqrt(i);
                        place = anchor + new Point(Math.Cos(angle) * distance, Math.Sin(angle) * distance);
                        // A spot is free when it is more than 195 away horizontally or more than
                        // 85 away vertically from every placed centre. If all 20000 steps fail,
                        // the last spot tried is used.
                        if (placed.All(p => Math.Abs(p.X - place.X) > 195 || Math.Abs(p.Y - place.Y) > 85)) break;
                    }
                    node.GeometryNode.Center = place;
                    placed.Add(place);
                }
                // The centres were set by hand, so the connectors are routed here with the same
                // settings Reroute uses, and the bounds are then refreshed.
                new SplineRouter(graph.GeometryGraph, _edgeWallThickness,
                    _edgeWallSeparation, _edgePathTurnAngle).Run();
                graph.GeometryGraph.UpdateBoundingBox();
            }
            return graph;
        }
    }
}

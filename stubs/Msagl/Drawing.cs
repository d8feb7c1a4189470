// Stand-in for Microsoft.Msagl.Drawing (the MSAGL drawing-attribute layer, package
// Microsoft.Msagl.Drawing), which is not served; only the MSAGL core (AutomaticGraphLayout) is.
// It holds the members the network map calls: a graph of labelled nodes and edges with their
// colours, line widths, arrowheads and dash style, user data, a custom node painter, and the
// geometry graph built for the core layout and routing.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Msagl.Core.Geometry;
using Microsoft.Msagl.Core.Geometry.Curves;
using Microsoft.Msagl.Core.Layout;
using GeometryEdge = Microsoft.Msagl.Core.Layout.Edge;
using GeometryNode = Microsoft.Msagl.Core.Layout.Node;

namespace Microsoft.Msagl.Drawing
{
    /// <summary>An ARGB colour.</summary>
    public struct Color
    {
        public Color(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public Color(byte r, byte g, byte b) : this(255, r, g, b)
        {
        }

        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color Black { get { return new Color(0, 0, 0); } }

        public static Color White { get { return new Color(255, 255, 255); } }

        public static Color Transparent { get { return new Color(0, 255, 255, 255); } }

        public static Color DarkGreen { get { return new Color(0, 100, 0); } }

        public static Color DimGray { get { return new Color(105, 105, 105); } }
    }

    [Flags]
    public enum FontStyle
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikeout = 8
    }

    public enum Style
    {
        None,
        Dashed,
        Dotted
    }

    public enum ArrowStyle
    {
        None,
        Normal
    }

    /// <summary>Receives a node and the Graphics to paint it on; returns false to get the default painting.</summary>
    public delegate bool DelegateToOverrideNodeRendering(Node node, object graphics);

    public abstract class DrawingObject
    {
        public object UserData { get; set; }
    }

    public sealed class Label : DrawingObject
    {
        public string Text { get; set; }

        public string FontName { get; set; } = "Arial";

        public double FontSize { get; set; } = 12;

        public FontStyle FontStyle { get; set; }

        public Color FontColor { get; set; } = Color.Black;

        public double Width { get; set; }

        public double Height { get; set; }
    }

    public sealed class NodeAttr
    {
        public Color Color { get; set; } = Color.Black;

        public Color FillColor { get; set; } = Color.Transparent;

        public double LineWidth { get; set; } = 1;
    }

    public sealed class EdgeAttr
    {
        private readonly HashSet<Style> styles = new HashSet<Style>();

        public Color Color { get; set; } = Color.Black;

        public double LineWidth { get; set; } = 1;

        public ArrowStyle ArrowheadAtSource { get; set; } = ArrowStyle.None;

        public ArrowStyle ArrowheadAtTarget { get; set; } = ArrowStyle.Normal;

        public IEnumerable<Style> Styles
        {
            get { return styles; }
        }

        public void AddStyle(Style style)
        {
            styles.Add(style);
        }

        public void RemoveStyle(Style style)
        {
            styles.Remove(style);
        }
    }

    public sealed class GraphAttr
    {
        public Color BackgroundColor { get; set; } = Color.White;
    }

    public sealed class Node : DrawingObject
    {
        public Node(string id)
        {
            Id = id;
            Label = new Label { Text = id };
        }

        public string Id { get; private set; }

        public Label Label { get; private set; }

        public string LabelText
        {
            get { return Label.Text; }
            set { Label.Text = value; }
        }

        public NodeAttr Attr { get; } = new NodeAttr();

        public DelegateToOverrideNodeRendering DrawNodeDelegate { get; set; }

        /// <summary>The node of the geometry graph; null until Graph.CreateGeometryGraph runs.</summary>
        public GeometryNode GeometryNode { get; set; }
    }

    public sealed class Edge : DrawingObject
    {
        public Edge(string source, string target)
        {
            Source = source;
            Target = target;
        }

        public string Source { get; private set; }

        public string Target { get; private set; }

        public EdgeAttr Attr { get; } = new EdgeAttr();

        /// <summary>The edge of the geometry graph; null until Graph.CreateGeometryGraph runs.</summary>
        public GeometryEdge GeometryEdge { get; set; }
    }

    public sealed class Graph : DrawingObject
    {
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        private readonly List<Node> nodeOrder = new List<Node>();
        private readonly List<Edge> edges = new List<Edge>();

        public Graph(string label)
        {
            Label = label;
        }

        public string Label { get; private set; }

        public GraphAttr Attr { get; } = new GraphAttr();

        public LayoutAlgorithmSettings LayoutAlgorithmSettings { get; set; }

        public GeometryGraph GeometryGraph { get; set; }

        public IEnumerable<Node> Nodes
        {
            get { return nodeOrder; }
        }

        public IEnumerable<Edge> Edges
        {
            get { return edges; }
        }

        public int NodeCount
        {
            get { return nodeOrder.Count; }
        }

        /// <summary>The node with this id, added when missing.</summary>
        public Node AddNode(string id)
        {
            Node node;
            if (!nodes.TryGetValue(id, out node))
            {
                node = new Node(id);
                nodes.Add(id, node);
                nodeOrder.Add(node);
            }
            return node;
        }

        /// <summary>A new edge between two node ids; missing nodes are added.</summary>
        public Edge AddEdge(string source, string target)
        {
            AddNode(source);
            AddNode(target);
            var edge = new Edge(source, target);
            edges.Add(edge);
            return edge;
        }

        public Node FindNode(string id)
        {
            Node node;
            return id != null && nodes.TryGetValue(id, out node) ? node : null;
        }

        /// <summary>
        /// Builds the geometry graph for layout: one node per node, sized by its label, and one
        /// edge per edge, each linked back to its drawing object through UserData.
        /// </summary>
        public GeometryGraph CreateGeometryGraph()
        {
            var geometry = new GeometryGraph();
            foreach (var node in nodeOrder)
            {
                var width = Math.Max(1, node.Label.Width);
                var height = Math.Max(1, node.Label.Height);
                node.GeometryNode = new GeometryNode(CurveFactory.CreateRectangle(width, height, new Point()), node);
                geometry.Nodes.Add(node.GeometryNode);
            }
            foreach (var edge in edges)
            {
                edge.GeometryEdge = new GeometryEdge(nodes[edge.Source].GeometryNode, nodes[edge.Target].GeometryNode) { UserData = edge };
                geometry.Edges.Add(edge.GeometryEdge);
            }
            geometry.UpdateBoundingBox();
            GeometryGraph = geometry;
            return geometry;
        }
    }

    /// <summary>A node, edge or label as the viewer shows it.</summary>
    public interface IViewerObject
    {
        DrawingObject DrawingObject { get; }
    }
}

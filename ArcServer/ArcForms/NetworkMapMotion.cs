/*
 * Animates small dots travelling along the links attached to a selected node of an MSAGL graph
 * drawn on a WinForms control, without repainting the whole map each frame. After each normal
 * paint, a capture is posted through BeginInvoke. It snapshots the control into a bitmap, samples
 * each link's curve into a screen-space polyline and starts the timer. Each tick copies the
 * snapshot back over the previous frame's dots and then draws two dots per link moving in opposite
 * directions. Any exception turns motion off for good on this instance, logs a warning and leaves
 * the static map.
 */
using Microsoft.Msagl.Core.Geometry.Curves;
using Microsoft.Msagl.Drawing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ArcEngine;
using log4net;
using Color = System.Drawing.Color;

namespace ArcServer.ArcForms
{
    internal sealed class NetworkMapMotion : IDisposable
    {
        internal const int MaximumLinks = 12;
        internal const int FrameInterval = 125;
        /// <summary>
        /// Capture skips any client area whose width times height exceeds this, so the snapshot
        /// bitmap never holds more pixels than this.
        /// </summary>
        internal const long MaximumPixels = 8388608;
        private readonly Control canvas;
        private readonly Func<bool> active;
        private readonly Timer timer = new Timer { Interval = FrameInterval };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Client-area rectangles covered by the dots of the last frame; Restore repaints exactly
        /// these from the snapshot.
        /// </summary>
        private readonly List<Rectangle> marks = new List<Rectangle>();

        private Edge[] edges = new Edge[0];
        private MotionPath[] paths = new MotionPath[0];
        private PlaneTransformation transform;
        private Bitmap background;
        /// <summary>
        /// DrawToBitmap can raise Paint on the canvas, so this flag stops CanvasPaint from
        /// discarding the snapshot being taken and queuing another capture.
        /// </summary>
        private bool capturing;
        /// <summary>
        /// Ensures only one capture is posted, however many paints arrive before it runs.
        /// </summary>
        private bool queued;
        private bool disposed;
        /// <summary>
        /// Once set, Configure and CanvasPaint never restart motion.
        /// </summary>
        private bool failed;

        internal NetworkMapMotion(Control canvas, Func<bool> active)
        {
            this.canvas = canvas;
            this.active = active;
            canvas.Paint += CanvasPaint;
            timer.Tick += Tick;
        }

        /// <summary>
        /// Keeps edges whose UserData is a NetworkTopologyLink not marked SpotSource, with the
        /// selected node at either end; ordinal sorting by source then target makes the kept set of
        /// at most MaximumLinks stable between calls. A null graph or selection yields an empty
        /// array.
        /// </summary>
        internal static Edge[] SelectedEdges(Graph graph, string selected)
        {
            if (graph == null || selected == null)
                return new Edge[0];

            return graph.Edges.Where(e =>
            {
                NetworkTopologyLink link = e.UserData as NetworkTopologyLink;
                return link != null && !link.SpotSource && (e.Source == selected || e.Target == selected);
            })
                .OrderBy(e => e.Source, StringComparer.Ordinal)
                .ThenBy(e => e.Target, StringComparer.Ordinal)
                .Take(MaximumLinks)
                .ToArray();
        }

        internal void Configure(Graph graph, string selected, PlaneTransformation camera, bool enabled)
        {
            // Suspend runs before the snapshot is released so the old dots can still be erased
            // from it; paths are cleared because they depend on the old camera.
            Suspend();
            ReleaseBackground();
            edges = enabled && !failed ? SelectedEdges(graph, selected) : new Edge[0];
            transform = camera;
            paths = new MotionPath[0];
            if (edges.Length > 0 && active())
                canvas.Invalidate();
        }

        internal void Suspend()
        {
            timer.Stop();
            // Dots can only be erased while a snapshot exists; otherwise the marks are simply
            // dropped.
            if (background != null && marks.Count > 0 && canvas.IsHandleCreated && !canvas.IsDisposed)
            {
                try
                {
                    using (Graphics graphics = canvas.CreateGraphics()) { Restore(graphics); }
                }
                catch (InvalidOperationException)
                {
                    marks.Clear();
                }
            }
            else
            {
                marks.Clear();
            }
        }

        /// <summary>
        /// A full repaint already covers the dots, so marks and snapshot are stale; the capture is
        /// deferred so it sees the finished paint.
        /// </summary>
        private void CanvasPaint(object sender, PaintEventArgs e)
        {
            if (capturing || disposed)
                return;

            timer.Stop();
            marks.Clear();
            ReleaseBackground();
            if (queued || edges.Length == 0 || failed || !active() || !canvas.IsHandleCreated)
                return;

            queued = true;
            try
            {
                canvas.BeginInvoke(new Action(Capture));
            }
            catch (InvalidOperationException)
            {
                queued = false;
            }
        }

        private void Capture()
        {
            queued = false;
            if (disposed || failed || edges.Length == 0 || !active() || canvas.IsDisposed)
                return;

            Size size = canvas.ClientSize;
            // A zero-size client area, for example, produces no animation rather than an exception
            // from Bitmap.
            if (size.Width < 1 || size.Height < 1 || (long)size.Width * size.Height > MaximumPixels)
                return;

            Bitmap bitmap = null;
            try
            {
                capturing = true;
                bitmap = new Bitmap(size.Width, size.Height);
                canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
                // Curves are projected with the current transform, and paths shorter than 24
                // pixels are dropped.
                paths = edges.Where(e => e.GeometryEdge != null && e.GeometryEdge.Curve != null)
                    .Select(e => MotionPath.Create(e.GeometryEdge.Curve, transform))
                    .Where(p => p.Length >= 24)
                    .ToArray();
                ReleaseBackground();
                background = bitmap;
                // Clearing the local hands ownership to the field, so the finally block does not
                // dispose the stored snapshot.
                bitmap = null;
                if (paths.Length > 0 && active())
                    timer.Start();
            }
            catch (Exception ex)
            {
                Disable(ex);
            }
            finally
            {
                capturing = false;
                if (bitmap != null)
                    bitmap.Dispose();
            }
        }

        private void Restore(Graphics graphics)
        {
            foreach (Rectangle rectangle in marks)
                graphics.DrawImage(background, rectangle, rectangle, GraphicsUnit.Pixel);
            marks.Clear();
        }

        private void Tick(object sender, EventArgs e)
        {
            if (disposed || background == null || !active())
            {
                Suspend();
                return;
            }

            try
            {
                using (Graphics graphics = canvas.CreateGraphics())
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(150, 165, 213, 232)))
                {
                    Restore(graphics);
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The value ControlDpi.Of returns, divided by 48 and clamped to 2–4: 96 gives
                    // 2, 144 gives 3, and 192 or more gives 4.
                    float radius = Math.Max(2f, Math.Min(4f, ControlDpi.Of(canvas) / 48f));
                    foreach (MotionPath path in paths)
                    {
                        // Dots move at 24 pixels per second whatever the path length: on a
                        // 240-pixel path one lap takes 10 s, so at 1 s the phase is 0.1 and the
                        // second dot, at (1.5 − 0.1) % 1 = 0.4, runs the other way.
                        double phase = (clock.Elapsed.TotalSeconds * 24 / path.Length) % 1;
                        DrawMarker(graphics, brush, path.PointAt(phase), radius);
                        DrawMarker(graphics, brush, path.PointAt((1.5 - phase) % 1), radius);
                    }
                }
            }
            catch (Exception ex)
            {
                Disable(ex);
            }
        }

        private void DrawMarker(Graphics graphics, Brush brush, PointF point, float radius)
        {
            if (float.IsNaN(point.X) || float.IsNaN(point.Y) ||
                float.IsInfinity(point.X) || float.IsInfinity(point.Y))
            {
                return;
            }

            RectangleF rect = new RectangleF(point.X - radius, point.Y - radius, radius * 2, radius * 2);
            // The box is rounded outward and grown by 2 pixels to cover anti-aliased edges, then
            // clipped; a dot wholly off the client area is neither drawn nor recorded.
            Rectangle dirty = Rectangle.Ceiling(rect);
            dirty.Inflate(2, 2);
            dirty.Intersect(canvas.ClientRectangle);
            if (dirty.Width <= 0 || dirty.Height <= 0)
                return;

            graphics.FillEllipse(brush, rect);
            marks.Add(dirty);
        }

        private void Disable(Exception ex)
        {
            failed = true;
            timer.Stop();
            marks.Clear();
            ReleaseBackground();
            // The repaint clears any dots left on screen; because failed is now set, that paint
            // queues no new capture.
            if (!disposed && !canvas.IsDisposed)
                canvas.Invalidate();
            LogManager.GetLogger(typeof(NetworkMapMotion)).Warn("Map motion disabled; static map remains available", ex);
        }

        private void ReleaseBackground()
        {
            if (background != null)
            {
                background.Dispose();
                background = null;
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            // Suspend runs before disposed is set so the last dots are erased from the snapshot
            // before it is released.
            Suspend();
            disposed = true;
            canvas.Paint -= CanvasPaint;
            timer.Dispose();
            ReleaseBackground();
        }

        internal sealed class MotionPath
        {
            private readonly PointF[] points;
            private readonly double[] distances;

            /// <summary>
            /// Total sampled length in pixels, the last cumulative distance.
            /// </summary>
            internal double Length { get { return distances[distances.Length - 1]; } }

            private MotionPath(PointF[] points, double[] distances)
            {
                this.points = points;
                this.distances = distances;
            }

            internal static MotionPath Create(ICurve curve, PlaneTransformation camera)
            {
                // 97 samples at equal parameter steps, giving 96 segments; equal parameter steps
                // need not be equal distances, so cumulative chord lengths are stored alongside.
                PointF[] points = new PointF[97];
                double[] distances = new double[97];
                for (int i = 0; i <= 96; i++)
                {
                    Microsoft.Msagl.Core.Geometry.Point point = camera * curve[curve.ParStart + (curve.ParEnd - curve.ParStart) * i / 96d];
                    points[i] = new PointF((float)point.X, (float)point.Y);
                    if (i > 0)
                    {
                        double dx = points[i].X - points[i - 1].X;
                        double dy = points[i].Y - points[i - 1].Y;
                        distances[i] = distances[i - 1] + Math.Sqrt(dx * dx + dy * dy);
                    }
                }
                return new MotionPath(points, distances);
            }

            internal PointF PointAt(double phase)
            {
                // The phase is clamped to 0–1 and scaled to a distance. BinarySearch on the
                // non-decreasing distances returns either an exact sample or the complement of the
                // first larger index. With distances 0, 10, 30 and phase 0.5, the distance is 15,
                // upper is 2 and amount is 0.25.
                double distance = Math.Max(0, Math.Min(1, phase)) * Length;
                int found = Array.BinarySearch(distances, distance);
                if (found >= 0)
                    return points[found];
                int upper = ~found;
                if (upper >= points.Length)
                    return points[points.Length - 1];
                if (upper == 0)
                    return points[0];
                double span = distances[upper] - distances[upper - 1];
                // Zero-length segments from repeated points would divide by zero, so their start
                // point is used.
                float amount = span <= 0 ? 0 : (float)((distance - distances[upper - 1]) / span);
                return new PointF(points[upper - 1].X + (points[upper].X - points[upper - 1].X) * amount,
                    points[upper - 1].Y + (points[upper].Y - points[upper - 1].Y) * amount);
            }
        }
    }
}

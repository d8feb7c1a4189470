/*
 * Shows a dockable health panel for the cluster engine: text sections and ten line charts covering
 * the last hour, built from snapshots fetched through ArCluster.Instance. Two timers drive it.
 * timer1 (5 s by default, adjustable from 5 to 60) calls RefreshHealth, which fetches a full
 * snapshot only while the panel is really on screen; otherwise it only updates the tab icon from
 * the status call. A one-second clock calls UpdateClock, which rebuilds the header and countdown
 * from the cached snapshot plus a fresh status. UpdateTabStatus changes the icon and raises
 * StripRefreshRequested only when the status changes, and MetricChart plots one value per sample.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ArcInterfaces.Ui;
using WeifenLuo.WinFormsUI.Docking;

namespace ArcServer.ArcForms
{
    public class Health : DockContent
    {
        /// <summary>
        /// Every data and status query goes through this engine instance, which the constructor
        /// sets once.
        /// </summary>
        private readonly ArcEngine.ArCluster arc;
        /// <summary>
        /// Last snapshot accepted by RefreshHealth; UpdateClock reuses it between refreshes and
        /// does nothing while it is null.
        /// </summary>
        private HealthData data;
        /// <summary>
        /// Stays DateTime.MinValue until the first snapshot is accepted, which UpdateClock treats
        /// as nothing shown yet.
        /// </summary>
        private DateTime lastDisplayRefreshUtc;
        /// <summary>
        /// Nullable, so the first UpdateTabStatus call always counts as a change and sets the icon.
        /// </summary>
        private HealthStatus? previousStatus;
        /// <summary>
        /// Dock state recorded at the previous OnDockStateChanged, used to spot right-edge moves
        /// between pinned and auto-hide.
        /// </summary>
        private DockState previousDockState;
        private System.ComponentModel.IContainer components;
        private Timer timer1;
        /// <summary>
        /// Raised only when the tab status changes, so subscribers can redraw whatever shows the
        /// tab.
        /// </summary>
        internal event EventHandler StripRefreshRequested;
        /// <summary>
        /// Scrolling host; layout is docked to its top and grows with content, and the layout
        /// SizeChanged handler keeps AutoScrollMinSize in step with it.
        /// </summary>
        private readonly Panel viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(10, 6, 10, 6)
        };
        private readonly Label header = new Label();
        private readonly Label activity = new Label();
        private readonly Label connections = new Label();
        private readonly Label resources = new Label();
        private readonly Label maintenance = new Label();
        private readonly Label details = new Label();
        private readonly CheckBox expand = new CheckBox { Text = "Show diagnostic details", AutoSize = true };
        private readonly Label refreshCountdown = new Label { AutoSize = true };
        private readonly Font contentFont = ArcShared.Forms.DesktopTypography.CreateFont(FontStyle.Regular);
        private readonly Font sectionFont = ArcShared.Forms.DesktopTypography.CreateFont(FontStyle.Bold);
        /// <summary>
        /// The first four charts sit under Resources; the last six appear only while the diagnostic
        /// checkbox is ticked. Resource selectors return null when the sample carries
        /// ResourceError, so failed readings become gaps instead of zeros. Private memory is bytes
        /// divided by 1048576, so 524288000 bytes plots as 500 MiB.
        /// </summary>
        private readonly MetricChart[] charts = new[]
        {
            new MetricChart("CPU", s => s.ResourceError == null ? s.CpuPercent : null, "%", Color.DarkOrange),
            new MetricChart("Threads", s => s.ResourceError == null ? (double?)s.Threads : null, "", Color.SteelBlue),
            new MetricChart("Private memory", s => s.ResourceError == null ? (double?)(s.PrivateBytes / 1048576.0) : null, " MiB", Color.SeaGreen),
            new MetricChart("Active pool workers", s => s.ResourceError == null ? (double?)s.WorkersActive : null, "", Color.MediumPurple),
            new MetricChart("Handles", s => s.ResourceError == null ? (double?)s.Handles : null, "", Color.SteelBlue),
            new MetricChart("TCP established", s => s.TcpError == null && s.TcpEstablished != null ? (double?)s.TcpEstablished : null, "", Color.Teal),
            new MetricChart("DX/min (10m avg)", s => s.DxPerMinute, "", Color.SteelBlue),
            new MetricChart("RBN CW/RTTY DX/min (10m avg)", s => s.CwRttyPerMinute, "", Color.DarkOrange),
            new MetricChart("RBN FT Modes DX/min (10m avg)", s => s.FtPerMinute, "", Color.MediumPurple),
            new MetricChart("Total DX/min (10m avg)", s => s.TotalDxPerMinute, "", Color.Sienna),
        };
        public Health()
        {
            // Must run first, because it creates components and timer1, which the clock timer and
            // the interval handler below use.
            InitializeComponent();
            ArcShared.Forms.DesktopTypography.Apply(this);
            arc = ArcEngine.ArCluster.Instance;
            Font = contentFont;
            viewport.Font = layout.Font = expand.Font = contentFont;
            // The two fonts are created by this form and shared by its controls, so they are
            // released only when the form itself is disposed.
            Disposed += delegate { sectionFont.Dispose(); contentFont.Dispose(); };
            HideOnClose = true;
            // Starting width for right-edge auto-hide; OnDockStateChanged trades this value with
            // DockRightPortion.
            AutoHidePortion = 600;
            ClientSize = new Size(1170, 740);
            CloseButton = false;
            CloseButtonVisible = false;
            layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(viewport);
            viewport.Controls.Add(layout);
            AddText(header);

            var intervalRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 5, 0, 6) };
            var refreshIntervalSeconds = new NumericUpDown
            {
                Minimum = 5, Maximum = 60, Increment = 5, Value = 5, Width = 64,
                Font = contentFont, AccessibleName = "Health display refresh interval in seconds",
            };
            // Stopping and starting makes the new interval count from now; a value of 15 gives
            // 15000 ms. The immediate refresh also shows the effect without waiting.
            refreshIntervalSeconds.ValueChanged += delegate
            {
                timer1.Stop();
                timer1.Interval = (int)refreshIntervalSeconds.Value * 1000;
                timer1.Start();
                RefreshHealth();
            };
            intervalRow.Controls.Add(new Label { Text = "Update interval (seconds)", AutoSize = true, Font = contentFont, Margin = new Padding(0, 6, 6, 0) });
            intervalRow.Controls.Add(refreshIntervalSeconds);
            refreshCountdown.Font = contentFont;
            refreshCountdown.Margin = new Padding(10, 6, 0, 0);
            intervalRow.Controls.Add(refreshCountdown);
            layout.Controls.Add(intervalRow);

            AddSection("Activity", activity);
            AddSection("Connections", connections);
            AddSection("Resources", resources);
            // CPU, Threads, Private memory and Active pool workers, in array order.
            foreach (var chart in charts.Take(4)) AddChart(chart);
            AddText(new Label
            {
                Text = "Graphs: last hour; scales adjust independently.\r\n" +
                    "Scale labels are limits, not observed peaks.\r\n" +
                    "Active workers may be waiting, not using CPU.",
            });
            AddSection("Maintenance", maintenance);
            layout.Controls.Add(expand);
            AddText(details);
            // Hidden along with the six diagnostic charts until the checkbox is ticked.
            details.Visible = false;
            foreach (var chart in charts.Skip(4))
            {
                AddChart(chart);
                chart.Visible = false;
            }
            expand.CheckedChanged += delegate
            {
                details.Visible = expand.Checked;
                foreach (var chart in charts.Skip(4)) chart.Visible = expand.Checked;
            };
            var footerRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 5, 0, 0) };
            // Added before footerRow, so the note appears above the buttons.
            AddText(new Label { Text = "Metrics are collected every 5 seconds. Refresh controls this display only." });
            var copyReport = new Button { Text = "Copy health report", AutoSize = true };
            var openLog = new Button { Text = "Open log", AutoSize = true };
            copyReport.Click += delegate
            {
                // Builds the report from a fresh GetHealthData call rather than the cached
                // snapshot; any failure, including a clipboard error, is shown in a message box.
                try { Clipboard.SetText(HealthText.Report(arc.GetHealthData())); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Copy health report"); }
            };
            openLog.Click += delegate
            {
                try
                {
                    ArcShared.Logging.LogViewer.ShowWindow(this, "ArcServer.log", true, "Combined", () => MainForm.CaptureLogStatus(arc), arc.Call, ArcShared.ArcUtils.UtilsVersion.LongVersion);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Server log"); }
            };
            footerRow.Controls.Add(copyReport);
            footerRow.Controls.Add(openLog);
            layout.Controls.Add(footerRow);
            // Labels wrap to the viewport width, so they must be recalculated whenever that width
            // changes.
            viewport.ClientSizeChanged += delegate { WrapText(); };
            layout.SizeChanged += delegate
            {
                // Scroll height follows the layout height so the viewport can scroll to the
                // bottom; the width floor is 180. Comparing before assigning avoids re-setting an
                // unchanged value on every resize.
                var minimum = new Size(180, layout.Height);
                if (viewport.AutoScrollMinSize != minimum) viewport.AutoScrollMinSize = minimum;
            };
            // Refreshing on show and dock changes keeps the panel from showing stale data until
            // the next tick.
            VisibleChanged += delegate { RefreshHealth(); };
            DockStateChanged += delegate { RefreshHealth(); };
            // Owned by components, so it is disposed with the form together with timer1.
            var clock = new Timer(components) { Interval = 1000 };
            clock.Tick += delegate { UpdateClock(); };
            clock.Start();
            WrapText();
            RefreshHealth();
        }

        /// <summary>
        /// Keeps the pinned and flyout widths on the right edge separate. Moving from DockRight to
        /// auto-hide saves DockRightPortion into AutoHidePortion, and pinning it again restores it.
        /// Every other transition only records the new state.
        /// </summary>
        protected override void OnDockStateChanged(EventArgs e)
        {
            var oldState = previousDockState;
            var newState = DockState;
            previousDockState = newState;
            if (DockPanel != null)
            {
                if (oldState == DockState.DockRightAutoHide && newState == DockState.DockRight)
                    DockPanel.DockRightPortion = AutoHidePortion;
                else if (oldState == DockState.DockRight && newState == DockState.DockRightAutoHide)
                    AutoHidePortion = DockPanel.DockRightPortion;
            }
            // Runs after the portion is adjusted, so DockStateChanged handlers, which refresh the
            // display, see the final layout.
            base.OnDockStateChanged(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only application exit and Windows shutdown count as real closes here.
            var closeCommand = e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.WindowsShutDown;
            var hideable = DockState == DockState.DockLeftAutoHide || DockState == DockState.DockRightAutoHide ||
                DockState == DockState.DockTopAutoHide || DockState == DockState.DockBottomAutoHide;
            // In any auto-hide state a user close only collapses the flyout and is cancelled, so
            // the panel stays available on its edge.
            if (!closeCommand && hideable && DockPanel != null)
            {
                e.Cancel = true;
                DockPanel.ActiveAutoHideContent = null;
                return;
            }
            base.OnFormClosing(e);
        }

        private void AddText(Label label)
        {
            label.AutoSize = true;
            label.Font = contentFont;
            label.Margin = new Padding(0, 0, 0, 2);
            layout.Controls.Add(label);
        }

        private void AddChart(MetricChart chart)
        {
            layout.Controls.Add(chart);
            chart.Font = contentFont;
            chart.Dock = DockStyle.Top;
            // At least 75 px, or four lines of content text if that is taller.
            chart.Height = Math.Max(75, contentFont.Height * 4);
            chart.Margin = new Padding(0, 4, 0, 4);
        }

        private void AddSection(string title, Label body)
        {
            var label = new Label { Text = title, AutoSize = true, Font = sectionFont, Margin = new Padding(0, 5, 0, 1) };
            layout.Controls.Add(label);
            AddText(body);
        }

        private void WrapText()
        {
            // Padding and 2 px are subtracted from the viewport width, with a floor of 140. A
            // MaximumSize height of 0 leaves height unlimited, so AutoSize labels wrap at this
            // width. Only labels placed directly in layout are covered, not those inside the flow
            // rows.
            var width = Math.Max(140, viewport.ClientSize.Width - layout.Padding.Horizontal - 2);
            foreach (var label in layout.Controls.OfType<Label>())
            {
                label.MaximumSize = new Size(width, 0);
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            RefreshHealth();
        }

        private void UpdateClock()
        {
            // Skips work while off screen or before any snapshot, since the header needs cached
            // data.
            if (!DisplayIsVisible() || data == null || lastDisplayRefreshUtc == DateTime.MinValue) return;
            var changeAge = Math.Max(0.0, (DateTime.UtcNow - lastDisplayRefreshUtc).TotalSeconds);
            try
            {
                var current = arc.GetHealthStatus();
                if (current == null)
                    throw new InvalidOperationException("Health status unavailable");
                header.Text = HealthText.Header(data, changeAge, current);
                // Orange when the latest sample is older than 15 seconds or reported an error.
                header.ForeColor = current.SampleAgeSeconds > 15 || current.SampleError != null ? Color.DarkOrange : SystemColors.ControlText;
                UpdateTabStatus(HealthText.DisplayStatus(current, 0));
            }
            catch (Exception)
            {
                header.Text = "Health information temporarily unavailable";
                header.ForeColor = Color.DarkOrange;
                UpdateTabStatus(HealthStatus.Unknown);
            }
            // Counts down from the last accepted snapshot; with a 5000 ms interval and 2.3 s
            // elapsed, Ceiling(5 − 2.3) = 3, shown as 3s.
            var remaining = Math.Max(0, (int)Math.Ceiling(timer1.Interval / 1000.0 - changeAge));
            refreshCountdown.Text = "Next display update in " + remaining + "s";
        }

        /// <summary>
        /// True only when the panel is shown, is the active tab of its pane and its main form is
        /// not minimized. In an auto-hide state it must also be the open flyout.
        /// </summary>
        private bool DisplayIsVisible()
        {
            if (!Visible || IsHidden || IsDisposed || arc == null) return false;
            if (Pane != null && Pane.ActiveContent != this) return false;
            var mainForm = DockPanel == null ? null : DockPanel.FindForm();
            if (mainForm != null && mainForm.WindowState == FormWindowState.Minimized) return false;
            return !(DockState == DockState.DockLeftAutoHide || DockState == DockState.DockRightAutoHide ||
                     DockState == DockState.DockTopAutoHide || DockState == DockState.DockBottomAutoHide) ||
                   (DockPanel != null && DockPanel.ActiveAutoHideContent == this);
        }

        private void RefreshHealth()
        {
            // While off screen only the tab icon is kept current; data and section text stay as
            // they were at the last visible refresh.
            if (!DisplayIsVisible())
            {
                try { var status = arc.GetHealthStatus(); UpdateTabStatus(status == null ? HealthStatus.Unknown : status.Status); }
                catch (Exception) { UpdateTabStatus(HealthStatus.Unknown); }
                return;
            }

            try
            {
                var snapshot = arc.GetHealthData();
                // A null snapshot leaves the previous data and text in place.
                if (snapshot == null)
                {
                    UpdateTabStatus(HealthStatus.Unknown);
                    return;
                }
                data = snapshot;
                lastDisplayRefreshUtc = DateTime.UtcNow;
                // Restarting makes the next tick a full interval after this refresh, including
                // refreshes triggered by visibility, docking or interval changes.
                timer1.Stop();
                timer1.Start();
                // Updates the header and countdown at once instead of waiting up to a second for
                // the clock.
                UpdateClock();
                if (data == null || data.Current == null)
                {
                    UpdateTabStatus(HealthStatus.Unknown);
                    return;
                }
                activity.Text = HealthText.Activity(data);
                connections.Text = HealthText.Connections(data);
                resources.Text = HealthText.Resources(data);
                maintenance.Text = HealthText.Maintenance(data);
                details.Text = HealthText.Details(data);
                // Every chart gets the same History array; SetData skips repainting when that
                // array looks unchanged.
                foreach (var chart in charts) chart.SetData(data.History, data.Hour.Partial);
            }
            catch (Exception) { header.Text = "Health information temporarily unavailable"; header.ForeColor = Color.DarkOrange; UpdateTabStatus(HealthStatus.Unknown); }
        }

        /// <summary>
        /// The early return keeps icon changes and the strip event to real status changes. Failure
        /// shows HealthBad, Warning the system warning icon, Healthy HealthOk, and anything else,
        /// including Unknown, the information icon.
        /// </summary>
        private void UpdateTabStatus(HealthStatus status)
        {
            if (previousStatus == status)
                return;
            previousStatus = status;
            Icon = status == HealthStatus.Failure ? ArcServer.Properties.Resources.HealthBad :
                status == HealthStatus.Warning ? SystemIcons.Warning :
                status == HealthStatus.Healthy ? ArcServer.Properties.Resources.HealthOk : SystemIcons.Information;
            TabText = "Health";
            if (StripRefreshRequested != null) StripRefreshRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// components owns both timers, so disposing it stops further ticks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The 5000 ms default matches the interval selector's starting value of 5 seconds.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            timer1 = new Timer(components);
            timer1.Interval = 5000;
            timer1.Tick += new EventHandler(timer1_Tick);
            timer1.Enabled = true;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 10.25F);
            Name = "Health";
            Text = "Health";
            Icon = ArcServer.Properties.Resources.HealthOk;
        }

        /// <summary>
        /// Draws one metric over the hour ending at the newest sample, with the scale label and
        /// zero on the left and the time axis below.
        /// </summary>
        private sealed class MetricChart : Control
        {
            private bool partial;
            private readonly string title;
            private readonly string units;
            private readonly Func<HealthSample, double?> valueOf;
            private readonly Color color;
            /// <summary>
            /// Starts empty, so painting before the first SetData shows the collecting message.
            /// </summary>
            private HealthSample[] rows = new HealthSample[0];

            internal MetricChart(string title, Func<HealthSample, double?> valueOf, string units, Color color)
            {
                this.title = title;
                this.valueOf = valueOf;
                this.units = units;
                this.color = color;
                DoubleBuffered = true;
                ResizeRedraw = true;
                AccessibleName = title + " over the last hour";
            }
            internal void SetData(HealthSample[] value, bool isPartial)
            {
                // Counts data as unchanged when the length and the last sample's Seconds both
                // match; in that case isPartial is not applied either.
                if (value.Length == rows.Length && value.Length > 0 &&
                    value.Last().Seconds == rows.Last().Seconds)
                    return;
                rows = value;
                partial = isPartial;
                Invalidate();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The title is drawn first, so it appears even when there is no data to plot.
                using (var titleFont = new Font(Font, Font.Style | FontStyle.Bold))
                    e.Graphics.DrawString(title, titleFont, SystemBrushes.ControlText, 0, 0);
                if (rows.Length < 2)
                {
                    e.Graphics.DrawString("Collecting samples…", Font, SystemBrushes.ControlText, 0, 30);
                    return;
                }
                var values = rows.Select(valueOf).ToArray();
                if (!values.Any(v => v.HasValue))
                {
                    e.Graphics.DrawString("Samples unavailable", Font, SystemBrushes.ControlText, 0, 30);
                    return;
                }
                // The scale is the ceiling of 110% of the largest value, at least 1; a peak of
                // 37.2 gives 41. Percent charts are capped at 100, so a peak of 95 gives 105 and
                // then 100.
                var maximum = Math.Max(1, Math.Ceiling(values.Where(v => v.HasValue).Max(v => v.Value) * 1.1));
                if (units == "%") maximum = Math.Min(100, maximum);
                var maximumLabel = maximum.ToString("0") + units;
                var labelWidth = e.Graphics.MeasureString(maximumLabel, Font).Width + 4;
                // The top 22 px are reserved for the title; subtracting 43 from Height leaves room
                // for the title and the time labels below the axis.
                const float top = 22, bottom = 10;
                var width = Math.Max(1, Width - labelWidth - 6);
                var height = Math.Max(1, Height - 43);
                e.Graphics.DrawString(maximumLabel, Font, SystemBrushes.ControlText, 0, top);
                e.Graphics.DrawString("0", Font, SystemBrushes.ControlText, 0, top + height - bottom);
                e.Graphics.DrawString("−60m" + (partial ? " (partial)" : ""), Font, SystemBrushes.ControlText, labelWidth, top + height + 1);
                e.Graphics.DrawString("now", Font, SystemBrushes.ControlText, Math.Max(labelWidth, Width - 30), top + height + 1);
                using (var axis = new Pen(SystemColors.ControlDark))
                    e.Graphics.DrawLine(axis, labelWidth, top + height, labelWidth + width, top + height);
                // X positions are measured from the newest sample, so it lands on the right edge
                // and the window covers the 3600 seconds before it.
                var endSeconds = rows.Last().Seconds;
                using (var pen = new Pen(color, 1.6f))
                {
                    for (var i = 1; i < rows.Length; i++)
                    {
                        var previous = rows[i - 1]; var current = rows[i];
                        // A segment is skipped when either end has no value or the samples are
                        // more than 15 s apart, so outages show as breaks instead of lines
                        // bridging them.
                        if (values[i - 1] == null || values[i] == null || current.Seconds - previous.Seconds > 15)
                            continue;
                        // Y is value over maximum, measured up from the axis: 0 lands on the axis
                        // at top + height, and a value equal to maximum lands at top.
                        e.Graphics.DrawLine(pen, labelWidth + (float)((previous.Seconds - endSeconds + 3600) / 3600) * width,
                            top + height * (1 - (float)(values[i - 1].Value / maximum)),
                            labelWidth + (float)((current.Seconds - endSeconds + 3600) / 3600) * width,
                            top + height * (1 - (float)(values[i].Value / maximum)));
                    }
                }
            }
        }
    }
}

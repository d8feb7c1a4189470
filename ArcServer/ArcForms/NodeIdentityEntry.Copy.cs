/*
 * A callsign entry control with a live identity preview. Each keystroke validates the text at once
 * and shows the result. A 300 ms debounce timer, restarted on every change, runs the supplied
 * lookup delegate only after typing pauses, then fills the country, prefix and region lines.
 * Validation failures are shown in the preview line, and lookup failures in the status line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ArcShared;
using ArcEngine.ArcServerConfig;

namespace ArcServer.ArcForms
{
    sealed class NodeIdentityEntry : UserControl
    {
        private readonly TableLayoutPanel layout;
        readonly TextBox callsign;
        readonly Label preview, country, region, lookupStatus;
        readonly Func<string, NodeIdentityPreview> lookup;
        readonly Timer debounce = new Timer { Interval = 300 };

        internal string ValidatedCall
        {
            // Invalid text makes this throw. The handlers below treat an ArgumentException as a
            // validation message to display.
            get { return ArcUtils.ServerIdentity.ValidateCall(callsign.Text); }
        }

        internal NodeIdentityEntry(string initial, Func<string, NodeIdentityPreview> lookup)
        {
            this.lookup = lookup;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 6, Padding = new Padding(4) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int r = 0; r < 6; r++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "Node callsign (optional -SSID)", AutoSize = true }, 0, 0);
            callsign = new TextBox { Width = 210, Anchor = AnchorStyles.Top | AnchorStyles.Left,
                CharacterCasing = CharacterCasing.Upper, MaxLength = 12, Text = initial ?? "" };
            layout.Controls.Add(callsign, 0, 1);
            preview = AddLine(layout, 2); country = AddLine(layout, 3);
            region = AddLine(layout, 4); lookupStatus = AddLine(layout, 5);
            Controls.Add(layout);
            int lastWidth = -1;
            // The labels' maximum width follows the control's width less 16, with a floor of 100,
            // so long lookup text wraps. Repeated sizes with the same width are skipped.
            SizeChanged += delegate {
                int width = Math.Max(100, ClientSize.Width - 16);
                if (width == lastWidth)
                    return;
                lastWidth = width;
                foreach (Label label in new[] { preview, country, region, lookupStatus })
                    label.MaximumSize = new Size(width, 0);
            };
            callsign.TextChanged += Changed;
            debounce.Tick += delegate { debounce.Stop(); RefreshPreview(); };
            RefreshPreview();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // layout is null until the constructor assigns it, so earlier layout queries fall back
            // to the base. A proposed width of 0 uses the current width, at least 100.
            if (layout == null)
                return base.GetPreferredSize(proposedSize);
            int width = proposedSize.Width > 0 ? proposedSize.Width : Math.Max(100, this.Width);
            return layout.GetPreferredSize(new Size(width, 0));
        }

        static Label AddLine(TableLayoutPanel layout, int row)
        {
            Label label = new Label { Dock = DockStyle.Fill, AutoSize = true,
                MaximumSize = new Size(600, 0) };
            layout.Controls.Add(label, 0, row);
            return label;
        }

        void Changed(object sender, EventArgs args)
        {
            // Stopping and restarting the timer means the lookup runs 300 ms after the last
            // keystroke, not after each one. Stale lookup lines are cleared immediately.
            debounce.Stop(); country.Text=""; region.Text=""; lookupStatus.Text="";
            try { preview.Text = "Node identity: " + ValidatedCall; }
            catch (ArgumentException ex) { preview.Text = ex.Message; }
            debounce.Start();
        }

        void RefreshPreview()
        {
            country.Text=""; region.Text=""; lookupStatus.Text="";
            try
            {
                string call = ValidatedCall;
                preview.Text = "Node identity: " + call;
                NodeIdentityPreview result = lookup(call);
                // A null Country means the callsign's prefix was not matched. An empty region
                // shows "Unavailable".
                country.Text = result.Country == null ? "Country / prefix: not found in current CTY data" :
                    "Country: " + result.Country.Country + "   Prefix: " + result.Country.Cty;
                region.Text = result.RegionLabel + ": " + (string.IsNullOrEmpty(result.Region) ? "Unavailable" : result.Region);
                lookupStatus.Text = result.LookupMessage;
            }
            catch (ArgumentException ex) { preview.Text = ex.Message; }
            catch (Exception ex) { lookupStatus.Text = "Lookup unavailable: " + ex.Message; }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not a child control, so it is disposed here explicitly.
            if (disposing) debounce.Dispose();
            base.Dispose(disposing);
        }
    }
}

/*
 * Lets the user type a node callsign and shows validation and lookup results beneath it. Each edit
 * validates at once through ServerIdentity.ValidateCall and restarts a 300 ms timer, and the
 * supplied lookup function runs only when typing pauses. The lookup's country, region and status
 * results fill three labels. The control sizes itself to its table, and the labels' wrap width
 * follows the control's width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
namespace ArcServer.ArcForms
{
    internal sealed class NodeIdentityEntry : UserControl
    {
        private readonly TableLayoutPanel layout;
        /// <summary>
        /// Input is forced to upper case and capped at 12 characters before it reaches validation.
        /// </summary>
        private readonly TextBox callsign = new TextBox { Width = 210,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            CharacterCasing = CharacterCasing.Upper, MaxLength = 12 };
        private readonly Label preview, country, region, lookupStatus;
        private readonly Func<string, NodeIdentityPreview> lookup;
        /// <summary>
        /// Changed and RefreshPreview catch ArgumentException from here and show its message in
        /// place of the identity.
        /// </summary>
        internal string ValidatedCall { get { return ServerIdentity.ValidateCall(callsign.Text); } }
        /// <summary>
        /// Debounce: once 300 ms pass without an edit, Tick stops the timer and runs one lookup.
        /// </summary>
        private readonly Timer debounce = new Timer { Interval = 300 };
        internal NodeIdentityEntry(string initial, Func<string, NodeIdentityPreview> lookup)
        {
            this.lookup = lookup;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 6, Padding = new Padding(4)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int row = 0; row < 6; row++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "Node callsign (optional -SSID)", AutoSize = true }, 0, 0);
            callsign.Text = initial ?? "";
            layout.Controls.Add(callsign, 0, 1);
            preview = AddLine(layout, 2);
            country = AddLine(layout, 3);
            region = AddLine(layout, 4);
            lookupStatus = AddLine(layout, 5);
            Controls.Add(layout);
            // Labels are resized only when the width really changes. Height 0 in MaximumSize lets
            // them wrap at the client width minus 16, with a floor of 100; for example, 400 gives
            // 384.
            int lastWidth = -1;
            SizeChanged += delegate {
                int width = Math.Max(100, ClientSize.Width - 16);
                if (width == lastWidth) return;
                lastWidth = width;
                foreach (var label in new[] { preview, country, region, lookupStatus }) {
                    label.MaximumSize = new Size(width, 0);
                }
            };
            callsign.TextChanged += Changed;
            debounce.Tick += delegate { debounce.Stop(); RefreshPreview(); };
            // Runs one lookup for the initial text immediately, without waiting for the timer.
            RefreshPreview();
        }
        public override Size GetPreferredSize(Size proposedSize)
        {
            // layout is still null until the constructor assigns it, so the base size is used in
            // that case.
            if (layout == null) return base.GetPreferredSize(proposedSize);
            // Without a proposed width, the current width with a floor of 100 is used, and height
            // 0 lets the table grow to fit its content.
            int width = proposedSize.Width > 0 ? proposedSize.Width : Math.Max(100, Width);
            return layout.GetPreferredSize(new Size(width, 0));
        }
        private static Label AddLine(TableLayoutPanel layout, int row)
        {
            Label label = new Label { Dock = DockStyle.Fill, AutoSize = true,
                MaximumSize = new Size(600, 0) };
            layout.Controls.Add(label, 0, row);
            return label;
        }
        /// <summary>
        /// Clears stale lookup lines and shows validation at once, then restarts the timer so the
        /// lookup waits for a pause in typing.
        /// </summary>
        private void Changed(object sender, EventArgs args)
        {
            debounce.Stop();
            country.Text = "";
            region.Text = "";
            lookupStatus.Text = "";
            try { preview.Text = "Node identity: " + ValidatedCall; }
            catch (ArgumentException problem) { preview.Text = problem.Message; }
            debounce.Start();
        }
        private void RefreshPreview()
        {
            country.Text = "";
            region.Text = "";
            lookupStatus.Text = "";
            try
            {
                string validated = ValidatedCall;
                preview.Text = "Node identity: " + validated;
                // An ArgumentException anywhere in this block replaces the preview, and any other
                // error from the lookup goes to the status line.
                NodeIdentityPreview result = lookup(validated);
                // A null Country means the prefix was not found in the CTY data.
                country.Text = result.Country == null
                    ? "Country / prefix: not found in current CTY data"
                    : "Country: " + result.Country.Country + "   Prefix: " + result.Country.Cty;
                region.Text = result.RegionLabel + ": " + (string.IsNullOrEmpty(result.Region) ? "Unavailable" : result.Region);
                lookupStatus.Text = result.LookupMessage;
            }
            catch (ArgumentException problem) { preview.Text = problem.Message; }
            catch (Exception problem) { lookupStatus.Text = "Lookup unavailable: " + problem.Message; }
        }
        /// <summary>
        /// The timer belongs to this control and is disposed with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) debounce.Dispose(); base.Dispose(disposing); }
    }
}

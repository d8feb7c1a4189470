using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ArcEngine.ArcServerConfig;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// The Setup window: one property grid over the server configuration. Configuration,
    /// reference data, history retention, protocol, spot processing and the read-only API are
    /// shown as the grouped sections of SetupCacheView; security as SetupSecurityView; every
    /// other setting (Connections, log retention, login, health thresholds...) as the
    /// configuration declares it. Edits go to the live configuration; the caller saves and
    /// applies them when the window closes.
    /// </summary>
    internal sealed class SetupWindow : Form
    {
        private readonly PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill, PropertySort = PropertySort.NoSort, ToolbarVisible = false };

        internal SetupWindow(ArcServerCfg cfg)
        {
            Text = "Setup — " + (cfg.ServerIdentity == null ? "" : cfg.ServerIdentity.Call);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Size = new Size(900, 700);
            MinimumSize = new Size(640, 480);
            grid.SelectedObject = Root(cfg);
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK };
            var note = new Label { Text = "Changes are saved and applied when Setup closes.", AutoSize = true, Margin = new Padding(12, 10, 0, 0) };
            var bar = EditorButtonBar.Create(close);
            bar.Controls.Add(note);
            Controls.Add(grid);
            Controls.Add(bar);
            AcceptButton = close;
            CancelButton = close;
            ArcShared.Forms.DesktopTypography.Apply(this);
            var help = SetupWindowPreference.Restore(this);
            var comment = HelpPane();
            if (comment != null) comment.Height = Math.Max(40, help);
            FormClosing += (sender, args) =>
            {
                var pane = HelpPane();
                SetupWindowPreference.Save(this, pane == null ? 105 : pane.Height);
            };
        }

        /// <summary>The grid's description pane, where the runtime exposes one as a child control.</summary>
        private Control HelpPane()
        {
            return grid.Controls.Cast<Control>().FirstOrDefault(control => control.GetType().Name == "DocComment");
        }

        /// <summary>
        /// The grouped sections and the configuration's other settings, in the configuration's
        /// order. The root view has no owner of its own, so a grid that asks it for its component
        /// gets the view back rather than the bare configuration (Mono's grid re-selects it).
        /// </summary>
        private static SetupCacheView Root(ArcServerCfg cfg)
        {
            var properties = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(cfg))
            {
                if (!property.IsBrowsable) continue;
                var section = Section(cfg, property);
                if (section == null) properties.Add(new Routed(property, cfg));
                else properties.AddRange(section);
            }
            return new SetupCacheView(null, properties.ToArray());
        }

        /// <summary>
        /// One of the configuration's own settings, read and written on the configuration
        /// whatever component the grid passes, so the root view stays the grid's component.
        /// </summary>
        private sealed class Routed : PropertyDescriptor
        {
            private readonly PropertyDescriptor inner;
            private readonly object owner;

            internal Routed(PropertyDescriptor inner, object owner) : base(inner)
            {
                this.inner = inner;
                this.owner = owner;
            }

            public override Type ComponentType { get { return typeof(object); } }
            public override Type PropertyType { get { return inner.PropertyType; } }
            public override bool IsReadOnly { get { return inner.IsReadOnly; } }
            public override TypeConverter Converter { get { return inner.Converter; } }
            public override object GetEditor(Type editorBaseType) { return inner.GetEditor(editorBaseType); }
            public override object GetValue(object component) { return inner.GetValue(owner); }
            public override void SetValue(object component, object value) { inner.SetValue(owner, value); }
            public override bool CanResetValue(object component) { return inner.CanResetValue(owner); }
            public override void ResetValue(object component) { inner.ResetValue(owner); }
            public override bool ShouldSerializeValue(object component) { return inner.ShouldSerializeValue(owner); }
        }

        private static IEnumerable<PropertyDescriptor> Section(ArcServerCfg cfg, PropertyDescriptor property)
        {
            switch (property.Name)
            {
                case "Configuration":
                    return new[] { SetupCacheView.Configuration(cfg.Configuration) };
                case "Caches":
                    return new[] { SetupCacheView.Reference(cfg.Caches, cfg.Configuration, cfg.Security.LegacyIpMigrationRevision >= 1), SetupCacheView.History(cfg.Caches) };
                case "PcxxCfg":
                    return new[] { SetupCacheView.Protocol(cfg) };
                case "SpotProcessing":
                    return new[] { SetupCacheView.Spots(cfg.SpotProcessing) };
                case "ReadOnlyApi":
                    return new[] { SetupCacheView.Api(cfg.ReadOnlyApi) };
                case "Security":
                    return new PropertyDescriptor[] { new SetupSecurityProperty(property, cfg.Security) };
                default:
                    return null;
            }
        }
    }
}

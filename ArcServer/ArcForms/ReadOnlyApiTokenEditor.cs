    /*
     * Lets a property grid edit a read-only API token through a modal dialog that generates a new
     * token instead of displaying or accepting typed text. EditValue finds the ReadOnlyApiCfg
     * behind the edited property and passes it to Configure, which can also be called directly
     * with an owner window. Configure builds the dialog, where Generate fills a masked text box
     * and enables Show, Copy and Use. On OK it writes the token into the config, and EditValue
     * then returns that config's token. A non-empty ProtectedToken puts the dialog into rotation
     * mode, which asks for confirmation before generating.
     */
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Design;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Windows.Forms.Design;
    using ArcEngine.ArcServerConfig;

    namespace ArcServer.ArcForms
    {
        public sealed class ReadOnlyApiTokenEditor : UITypeEditor
        {
            /// <summary>
            /// Modal makes the property grid show an ellipsis button that opens the editor through
            /// EditValue.
            /// </summary>
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.Modal;

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // Without a context there is no owning instance to resolve a config from, so the
                // value comes back unchanged.
                if (context == null)
                {
                    return value;
                }

                // The config is resolved from the edited instance and its property descriptor; a
                // null result also leaves the value unchanged.
                var cfg = PropertyEditorOwner.Resolve<ReadOnlyApiCfg>(context.Instance, context.PropertyDescriptor);
                if (cfg == null)
                {
                    return value;
                }

                // The editor service is optional; when the provider is null or lacks it, Configure
                // shows the dialog itself with a null owner.
                var service = provider == null ? null :
                    provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
                // On success the value is read back from cfg, which Configure has just updated, so
                // the grid and the config agree; on cancel the original value is returned.
                return Configure(null, cfg, service) ? cfg.ReadOnlyToken : value;
            }

            /// <summary>
            /// Returns true only when the dialog closes with OK and the text box holds 64
            /// characters; only in that case is cfg.ReadOnlyToken changed.
            /// </summary>
            internal static bool Configure(IWin32Window owner, ReadOnlyApiCfg cfg, IWindowsFormsEditorService service = null)
            {
                // Rotation mode changes the message and the Generate caption, and adds a
                // confirmation prompt before a token is generated.
                var rotating = !string.IsNullOrEmpty(cfg.ProtectedToken);
                using (var dialog = new Form
                {
                    Text = "Read-only API token",
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    AutoScaleDimensions = new SizeF(96F, 96F),
                    AutoScaleMode = AutoScaleMode.Dpi,
                    ClientSize = new Size(552, 400),
                    MinimumSize = new Size(568, 439),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ShowInTaskbar = false
                })
                {
                    var layout = new TableLayoutPanel
                    {
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        ColumnCount = 1,
                        Location = Point.Empty,
                        Padding = new Padding(16)
                    };
                    // The single column is fixed at 520 so that the labels, whose maximum width is
                    // also 520, wrap inside it.
                    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520F));
                    var message = new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(520, 0),
                        Margin = new Padding(0, 0, 0, 12),
                        Text = rotating
                            ? "A token is already configured and will be preserved unless you explicitly rotate it. Existing tokens cannot be displayed here."
                            : "Generate a read-only token for this instance, or cancel and paste your own token in Setup. An enabled API requires a token."
                    };
                    var generate = new Button { AutoSize = true, Text = rotating ? "Rotate token..." : "Generate token" };
                    // The box is masked, read-only and outside the tab order, so text reaches it
                    // only through Generate.
                    var token = new TextBox { ReadOnly = true, Dock = DockStyle.Fill, UseSystemPasswordChar = true, TabStop = false };
                    // Show, Copy and Use start disabled and are enabled only after Generate
                    // succeeds, so none of them can act on an empty box.
                    var reveal = new CheckBox { AutoSize = true, Enabled = false, Text = "Show new token" };
                    var copy = new Button { AutoSize = true, Enabled = false, Text = "Copy new token" };
                    var note = new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(520, 0),
                        Margin = new Padding(0, 8, 0, 12),
                        Text = "Transfer the new token securely to the server-side consumer. Keep it out of browsers, chat and logs. Copy replaces the clipboard contents; clear it after transfer. Save Setup to apply the change. Update consumers after rotation."
                    };
                    var accept = new Button { AutoSize = true, Enabled = false, Text = "Use new token", DialogResult = DialogResult.OK };
                    var cancel = new Button { AutoSize = true, Text = "Cancel", DialogResult = DialogResult.Cancel };
                    // Generate disables itself after a success, so each dialog produces at most
                    // one token.
                    generate.Click += delegate
                    {
                        // Declining the rotation prompt returns before any token is generated or
                        // any control is enabled.
                        if (rotating && MessageBox.Show(dialog, "Replace this instance's read-only token when Setup is saved? Consumers using the old token will need the new token.",
                                "Rotate API token", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                        {
                            return;
                        }

                        try
                        {
                            token.Text = ReadOnlyApiCfg.GenerateToken();
                            generate.Enabled = false;
                            reveal.Enabled = copy.Enabled = accept.Enabled = true;
                        }
                        catch (CryptographicException)
                        {
                            MessageBox.Show(dialog, "Could not generate a secure token. No token was changed.", "API token",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    };
                    // Checking the box turns masking off, and unchecking it masks the token again.
                    reveal.CheckedChanged += delegate { token.UseSystemPasswordChar = !reveal.Checked; };
                    copy.Click += delegate
                    {
                        // Clipboard failures surface as ExternalException; the dialog stays open
                        // so the user can retry or reveal the token instead.
                        try { Clipboard.SetText(token.Text); }
                        catch (ExternalException)
                        {
                            MessageBox.Show(dialog, "Clipboard unavailable. Show the new token and transfer it securely, or retry Copy.",
                                "API token", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    };
                    layout.Controls.Add(message);
                    layout.Controls.Add(generate);
                    layout.Controls.Add(token);
                    layout.Controls.Add(reveal);
                    layout.Controls.Add(copy);
                    layout.Controls.Add(note);
                    // Right-to-left flow places Cancel, which is added first, at the far right,
                    // with Use new token to its left.
                    var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top };
                    actions.Controls.Add(cancel);
                    actions.Controls.Add(accept);
                    layout.Controls.Add(actions);
                    dialog.Controls.Add(layout);
                    // Enter and Escape map to accept and cancel, whose DialogResult values close
                    // the dialog with OK or Cancel.
                    dialog.AcceptButton = accept;
                    dialog.CancelButton = cancel;
                    ArcShared.Forms.DesktopTypography.Apply(dialog);
                    // The finally clears the token text box on every exit path, including
                    // exceptions, before the using block disposes the dialog.
                    try
                    {
                        // The length check rejects an OK that has no generated token, for example
                        // an empty box, which has length 0 and returns false.
                        if ((service != null ? service.ShowDialog(dialog) : dialog.ShowDialog(owner)) != DialogResult.OK ||
                            token.Text.Length != 64)
                        {
                            return false;
                        }

                        // cfg is modified only here, after both checks have passed.
                        cfg.ReadOnlyToken = token.Text;
                        return true;
                    }
                    finally { token.Clear(); }
                }
            }
        }
    }

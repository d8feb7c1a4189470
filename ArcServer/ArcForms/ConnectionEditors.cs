/*
 * Supplies the property-grid editors for connection settings: a collection editor for incoming and
 * outgoing connection lists, a modal dialog for database connection strings, and a modal picker
 * for the daily UTC maintenance time. The collection editor hands the base editor a draft value
 * and a wrapped editor service that records whether the dialog ended with OK. Only after the
 * dialog closes does the draft decide what is committed. While the dialog is open, the editor adds
 * a help pane under the property grid. For incoming lists it also attaches per-object type
 * descriptors that filter and relabel properties by connection type, and removes them when the
 * form is disposed.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using ArcEngine.ArcServerConfig;
using ArcShared;
using ArcShared.ArcUtils;
using ArcUtils = ArcShared.ArcUtils;
using ArcInterfaces.Io;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// Stages connection lists until the Collection Editor is accepted. Canceling
    /// therefore cannot leave edited rows through a live PropertyGrid.
    /// </summary>
    public sealed class ConnectionCollectionEditor : CollectionEditor
    {
        /// <summary>
        /// type is the collection type the grid is editing; it becomes CollectionType, which later
        /// selects the dialog title and the incoming-only behaviour.
        /// </summary>
        public ConnectionCollectionEditor(Type type) : base(type) { }

        /// <summary>
        /// The base editor never sees the live value: it edits the draft's working value through a
        /// wrapped service and context, and the draft's Complete call turns the outcome into the
        /// returned object.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var editorService = provider?.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            // Without an editor service no dialog can be shown, so the value passes through
            // unchanged.
            if (editorService == null)
            {
                return value;
            }

            var draft = new ConnectionEditDraft(CollectionType, value);
            var draftService = new DraftEditorService(provider, editorService);
            // A null context stays null for the base editor; otherwise the original context is
            // wrapped together with the draft service and the draft.
            var draftContext = context == null
                ? null
                : new ConnectionDraftContext(context, draftService, draft);
            // Reset before each session so a cancel recorded by an earlier call on the same editor
            // instance does not mark this session as cancelled.
            cancelled = false;
            // Passing draftService as the provider makes the collection form's ShowDialog go
            // through DraftEditorService, which is where Accepted is recorded.
            var edited = base.EditValue(draftContext, draftService, draft.Working);
            // Complete receives both the acceptance flag and what the base editor returned, so a
            // canceled dialog can fall back to the value that was passed in. Mono's collection
            // form closes without a DialogResult on OK and calls CancelChanges on Cancel, so off
            // Windows the absence of a cancel counts as acceptance.
            var accepted = draftService.Accepted || (Environment.OSVersion.Platform != PlatformID.Win32NT && !cancelled);
            return draft.Complete(accepted, edited);
        }

        /// <summary>
        /// Set only by the CancelChanges override and cleared at the start of each EditValue call;
        /// it feeds the acceptance test used off Windows.
        /// </summary>
        private bool cancelled;

        /// <summary>
        /// The base collection form calls this when the user cancels, so the flag is recorded
        /// before the base class discards its changes.
        /// </summary>
        protected override void CancelChanges()
        {
            cancelled = true;
            base.CancelChanges();
        }

        /// <summary>
        /// Stands in for the host's editor service. Lookups for the editor service type return this
        /// wrapper, and all other service types go to the original provider. Drop-down calls are
        /// forwarded unchanged.
        /// </summary>
        private sealed class DraftEditorService : IServiceProvider, IWindowsFormsEditorService
        {
            private readonly IServiceProvider provider;
            private readonly IWindowsFormsEditorService service;
            internal bool Accepted { get; private set; }

            internal DraftEditorService(IServiceProvider provider, IWindowsFormsEditorService service)
            {
                this.provider = provider;
                this.service = service;
            }

            public object GetService(Type type)
            {
                // The provider is never null here, because EditValue returns early when no editor
                // service could be obtained from it.
                return type == typeof(IWindowsFormsEditorService) ? this : provider.GetService(type);
            }

            public void CloseDropDown()
            {
                service.CloseDropDown();
            }

            public void DropDownControl(Control control)
            {
                service.DropDownControl(control);
            }

            public DialogResult ShowDialog(Form dialog)
            {
                DialogResult result = service.ShowDialog(dialog);
                // Overwritten on every dialog shown through this wrapper, so Accepted reflects the
                // most recent dialog's result.
                Accepted = result == DialogResult.OK;
                return result;
            }
        }

        /// <summary>
        /// Any collection type other than List&lt;ServerIoCfg&gt; gets the outgoing title and skips
        /// the incoming-only descriptor filtering. The width grows by a third and is rounded up;
        /// for example, 500 pixels becomes 665.
        /// </summary>
        protected override CollectionForm CreateCollectionForm()
        {
            CollectionForm form = base.CreateCollectionForm();
            ArcShared.Forms.DesktopTypography.Apply(form);
            bool incoming = CollectionType == typeof(System.Collections.Generic.List<ServerIoCfg>);
            form.Text = incoming ? "Incoming Listeners / Packet Engines" : "Outgoing Connections";
            form.Width = (int)Math.Ceiling(form.Width * 1.33);
            AddSelectionHelp(form, incoming);
            return form;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first PropertyGrid found, or null
        /// when the form contains none.
        /// </summary>
        private static PropertyGrid? FindPropertyGrid(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is PropertyGrid grid)
                {
                    return grid;
                }

                PropertyGrid? nested = FindPropertyGrid(child);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives each selected ServerIoCfg its own type description provider so the grid shows only
        /// the properties that fit its Type. Providers are added lazily as objects get selected and
        /// are all removed when the form is disposed.
        /// </summary>
        private static void AttachIncomingMessageVisibility(CollectionForm form, PropertyGrid grid)
        {
            // Keyed by config so a reselected object is not wrapped twice; the same map drives
            // removal on dispose.
            var providers = new System.Collections.Generic.Dictionary<ServerIoCfg, TypeDescriptionProvider>();
            var attach = new Action(() =>
            {
                bool changed = false;
                foreach (var cfg in grid.SelectedObjects.OfType<ServerIoCfg>())
                {
                    if (!providers.ContainsKey(cfg))
                    {
                        // The new provider chains to whatever provider the object already had, so
                        // the filter works on the existing property set.
                        var provider = new IncomingMessageProvider(TypeDescriptor.GetProvider(cfg), cfg);
                        providers.Add(cfg, provider);
                        TypeDescriptor.AddProvider(provider, cfg);
                        changed = true;
                    }
                }
                // The grid is refreshed only when a provider was actually added, so it rebuilds
                // rows from the new descriptor.
                if (changed)
                {
                    grid.Refresh();
                }
            });
            grid.SelectedObjectsChanged += (_, _) => attach();
            // The visible property set depends on cfg.Type, so a Type change clears the cached
            // descriptors. For example, switching to AgwBpqTcp then yields the relabelled port and
            // the extra read-only host row.
            grid.PropertyValueChanged += (_, args) =>
            {
                if (args.ChangedItem.PropertyDescriptor?.Name == "Type")
                {
                    foreach (var cfg in grid.SelectedObjects.OfType<ServerIoCfg>())
                        TypeDescriptor.Refresh(cfg);
                    grid.Refresh();
                }
            };
            // Removing the providers keeps the edited configs from carrying the filtering
            // descriptors once the dialog is gone.
            form.Disposed += (_, _) =>
            {
                foreach (var provider in providers)
                    TypeDescriptor.RemoveProvider(provider.Value, provider.Key);
                providers.Clear();
            };
            // Covers objects already selected when the grid is first wired up, before any
            // selection event fires.
            attach();
        }

        /// <summary>
        /// When the form has no PropertyGrid, nothing is added, including the incoming filtering.
        /// Otherwise the grid is moved into the top panel of a split container, and its built-in
        /// help pane is replaced by a bottom panel with a title and read-only text.
        /// </summary>
        private static void AddSelectionHelp(CollectionForm form, bool incoming)
        {
            var grid = FindPropertyGrid(form);
            if (grid is null)
            {
                return;
            }

            if (incoming)
            {
                grid.PropertySort = PropertySort.Categorized;
                AttachIncomingMessageVisibility(form, grid);
            }
            // About six text lines with a 110-pixel floor: a font height of 15 gives 90, so 110 is
            // used, while 20 gives 120. The form grows by the same amount so the grid keeps its
            // previous height.
            int helpHeight = Math.Max(110, (int)Math.Ceiling(grid.Font.GetHeight() * 6));
            form.Height += helpHeight;

            // The grid came from a search of Controls collections, so it always has a parent.
            Control parent = grid.Parent!;
            int gridIndex = parent.Controls.GetChildIndex(grid);
            // Copying the grid's bounds, anchor and dock lets the split container take over the
            // grid's slot. FixedPanel.Panel2 keeps the help height constant when the form is
            // resized.
            var split = new SplitContainer
            {
                Bounds = grid.Bounds,
                Anchor = grid.Anchor,
                Dock = grid.Dock,
                Orientation = Orientation.Horizontal,
                FixedPanel = FixedPanel.Panel2,
                SplitterWidth = 4,
                TabStop = false
            };
            // A TableLayoutPanel forgets a control's cell and spans once it is removed, so these
            // are read first and re-applied to the split container; for other parents the defaults
            // go unused.
            var gridLayout = parent as TableLayoutPanel;
            var position = gridLayout?.GetCellPosition(grid) ?? default;
            int columnSpan = gridLayout?.GetColumnSpan(grid) ?? 1;
            int rowSpan = gridLayout?.GetRowSpan(grid) ?? 1;
            parent.Controls.Remove(grid);
            parent.Controls.Add(split);
            if (gridLayout is not null)
            {
                gridLayout.SetCellPosition(split, position);
                gridLayout.SetColumnSpan(split, columnSpan);
                gridLayout.SetRowSpan(split, rowSpan);
            }
            // Restoring the child index keeps the docking and z-order the grid had, which decides
            // how docked siblings share space.
            parent.Controls.SetChildIndex(split, gridIndex);
            split.Panel1.Controls.Add(grid);
            grid.Dock = DockStyle.Fill;
            // The built-in help pane is hidden because the custom panel below shows the same kind
            // of text.
            grid.HelpVisible = false;

            var title = new Label
            {
                Text = "Connection Help",
                Dock = DockStyle.Top,
                Height = (int)Math.Ceiling(grid.Font.GetHeight() + 8)
            };
            var help = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                TabStop = false,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.SystemColors.Control,
                BorderStyle = BorderStyle.None,
                AccessibleName = "Connection selection help"
            };
            split.Panel2.Padding = new Padding(6);
            // Controls added later dock first, so adding the title after the text box lets it
            // claim the top strip before the text box fills the rest.
            split.Panel2.Controls.Add(help);
            split.Panel2.Controls.Add(title);
            // SplitterDistance throws when it falls outside both minimum sizes, so it is set only
            // when both fit. With a height of 400, a splitter of 4 and the default minimums of 25,
            // available is 396 and a help height of 110 gives a distance of 286.
            int available = split.Height - split.SplitterWidth;
            if (available >= split.Panel1MinSize + split.Panel2MinSize)
            {
                split.SplitterDistance = Math.Min(
                    available - split.Panel2MinSize,
                    Math.Max(split.Panel1MinSize, available - helpHeight));
            }

            // The selected property's own description wins unless that property is Type. Otherwise
            // the selected connection's protocol guidance is shown, and with neither a generic
            // prompt appears. Selecting Type therefore shows guidance about the chosen protocol.
            var update = new Action(() =>
            {
                var property = grid.SelectedGridItem?.PropertyDescriptor;
                if (property is not null && property.Name != "Type" && !string.IsNullOrEmpty(property.Description))
                {
                    title.Text = property.DisplayName;
                    help.Text = property.Description;
                    return;
                }
                if (grid.SelectedObject is ClientIoCfg client)
                {
                    // The title uses the enum converter's invariant text, so it matches how the
                    // type value is displayed in the grid.
                    title.Text = TypeDescriptor.GetConverter(typeof(ClientIoType)).ConvertToInvariantString(client.Type)!;
                    help.Text = ProtocolSelectionHelp.ForClient(client.Type);
                }
                else if (grid.SelectedObject is ServerIoCfg incoming)
                {
                    title.Text = TypeDescriptor.GetConverter(typeof(ServerIoType)).ConvertToInvariantString(incoming.Type)!;
                    // Guidance for AgwBpqTcp is written inline here; every other server type gets
                    // its text from ProtocolSelectionHelp.
                    help.Text = incoming.Type == ServerIoType.AgwBpqTcp
                        ? "Run AGW/BPQ on this computer and enable its TCP application interface. Set Packet Engine TCP Port to the same port in both applications (for example 8010). ARC opens one bidirectional TCP connection to 127.0.0.1; radio users arrive through the packet engine. There is no separate ARC listener on that port. Radio users use the post-login welcome and logout messages."
                        : ProtocolSelectionHelp.ForServer(incoming.Type);
                }
                else
                {
                    title.Text = "Connection Help";
                    help.Text = "Select a connection and a property to see guidance. Use PCxx/PC9x for DXSpider and CC-Cluster peer links; configure RBN feeds in RBN Feeds.";
                }
            });
            // The pane follows selection, the focused row and edits, and is filled once
            // immediately so it is never blank when the dialog opens.
            grid.SelectedObjectsChanged += (_, _) => update();
            grid.SelectedGridItemChanged += (_, _) => update();
            grid.PropertyValueChanged += (_, _) => update();
            update();
        }

        /// <summary>
        /// Each time a descriptor is requested, the parent's descriptor is wrapped with a filtering
        /// one bound to this config. Because cfg.Type is read at that moment, filtering follows
        /// later Type changes.
        /// </summary>
        private sealed class IncomingMessageProvider : TypeDescriptionProvider
        {
            private readonly ServerIoCfg cfg;

            internal IncomingMessageProvider(TypeDescriptionProvider parent, ServerIoCfg cfg) : base(parent)
            {
                this.cfg = cfg;
            }

            public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object? instance)
            {
                return new IncomingMessageDescriptor(base.GetTypeDescriptor(objectType, instance), cfg);
            }
        }

        /// <summary>
        /// Both GetProperties overloads pass through the same filter, so the attribute-filtered
        /// call the grid uses sees the same rows as the plain call.
        /// </summary>
        private sealed class IncomingMessageDescriptor : CustomTypeDescriptor
        {
            private readonly ServerIoCfg cfg;

            internal IncomingMessageDescriptor(ICustomTypeDescriptor parent, ServerIoCfg cfg) : base(parent)
            {
                this.cfg = cfg;
            }

            public override PropertyDescriptorCollection GetProperties()
            {
                return Filter(base.GetProperties()!);
            }

            public override PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
            {
                return Filter(base.GetProperties(attributes)!);
            }

            /// <summary>
            /// Only AgwBpqTcp connections are altered. Category is replaced by a fixed read-only
            /// row that ignores the stored value. Port, Description and Enabled keep their
            /// underlying value access but get new labels or descriptions through CreateProperty.
            /// </summary>
            private PropertyDescriptor PresentProperty(PropertyDescriptor property)
            {
                if (cfg.Type != ServerIoType.AgwBpqTcp)
                {
                    return property;
                }

                switch (property.Name)
                {
                    case "Category":
                        return new PacketEngineInformation(
                            "Category",
                            "Connection Direction",
                            "ARC connects to packet engine",
                            "ARC opens one TCP connection to the local AGW/BPQ packet engine. That connection carries data in both directions; radio users connect through the packet engine.");
                    case "Port":
                        return TypeDescriptor.CreateProperty(typeof(ServerIoCfg), property,
                            new DisplayNameAttribute("Packet Engine TCP Port"),
                            new DescriptionAttribute("Use the TCP application-interface port configured in AGW/BPQ, for example 8010 in N0CALL's setup. Enable that interface in the packet engine. ARC connects to this port; it does not listen on it. To change an active adapter's port, disable it and close Setup, change the port, then re-enable it. Attached radio sessions disconnect during that cycle; other listeners keep running."));
                    case "Description":
                        return TypeDescriptor.CreateProperty(typeof(ServerIoCfg), property,
                            new DisplayNameAttribute("Packet Engine Connection Name"));
                    case "Enabled":
                        return TypeDescriptor.CreateProperty(typeof(ServerIoCfg), property,
                            new DescriptionAttribute("Connect ARC to the local packet engine when Setup closes. Disabling disconnects this adapter and its radio-user sessions; other connections keep running."));
                    default:
                        return property;
                }
            }

            /// <summary>
            /// Drops properties the message policy rejects for this Type, relabels the rest, and
            /// adds a host row for AgwBpqTcp. It then sorts by display name and returns a read-only
            /// collection.
            /// </summary>
            private PropertyDescriptorCollection Filter(PropertyDescriptorCollection properties)
            {
                var filtered = properties.Cast<PropertyDescriptor>()
                    .Where(property => ServerIoMessagePolicy.IsApplicable(cfg.Type, property.Name))
                    .Select(PresentProperty)
                    .ToList();
                if (cfg.Type == ServerIoType.AgwBpqTcp)
                {
                    filtered.Add(new PacketEngineInformation(
                        "PacketEngineHost",
                        "Packet Engine Host",
                        "127.0.0.1 (this computer)",
                        "Run AGW/BPQ on the same computer as ARC6.6. This adapter currently uses the local packet engine; a remote host is not configurable."));
                }
                // Sorting on DisplayName places relabelled rows by their new labels rather than
                // their property names.
                filtered = filtered
                    .OrderBy(property => property.DisplayName, StringComparer.CurrentCulture)
                    .ToList();

                int introIndex = filtered.FindIndex(property => property.Name == "IntroLoginFile");
                int welcomeIndex = filtered.FindIndex(property => property.Name == "WelcomeLoginFile");
                // After alphabetical sorting, this puts IntroLoginFile ahead of WelcomeLoginFile.
                // For example, with intro at 5 and welcome at 3 they swap; if either is missing
                // its index is -1 and nothing moves.
                if (introIndex > welcomeIndex && welcomeIndex >= 0)
                {
                    (filtered[introIndex], filtered[welcomeIndex]) = (filtered[welcomeIndex], filtered[introIndex]);
                }
                return new PropertyDescriptorCollection(filtered.ToArray(), readOnly: true);
            }
        }

        /// <summary>
        /// Synthetic read-only string row that returns the same fixed text for any component. It
        /// cannot be reset, is never serialized, and throws if a value is set.
        /// </summary>
        private sealed class PacketEngineInformation : PropertyDescriptor
        {
            private readonly string value;

            internal PacketEngineInformation(string name, string displayName, string value, string description)
                : base(name, new Attribute[]
                {
                    new DisplayNameAttribute(displayName),
                    new DescriptionAttribute(description),
                    new ReadOnlyAttribute(true)
                })
            {
                this.value = value;
            }

            public override Type ComponentType => typeof(ServerIoCfg);
            public override Type PropertyType => typeof(string);
            public override bool IsReadOnly => true;
            public override object? GetValue(object? component) => value;
            public override bool CanResetValue(object component) => false;
            public override void ResetValue(object component) { }
            public override void SetValue(object? component, object? value) => throw new InvalidOperationException("Packet engine information is read-only.");
            public override bool ShouldSerializeValue(object component) => false;
        }
    }

    /// <summary>
    /// Opens a modal dialog for DbConnect or LocalDbConnect on the owning Configuration. It
    /// validates and binds the entered string, writes it to the configuration only on a successful
    /// OK, and returns the configuration's current value.
    /// </summary>
    public sealed class DatabaseConnectionEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
        {
            // Without a resolvable owning Configuration there is nowhere to store the result, so
            // the value is returned unchanged.
            var cfg = context == null ? null : PropertyEditorOwner.Resolve<Configuration>(context.Instance, context.PropertyDescriptor!);
            if (cfg == null)
                return value;

            // Properties other than the two connection strings pass through untouched.
            var property = context!.PropertyDescriptor!.Name;
            if (property != nameof(Configuration.DbConnect) &&
                property != nameof(Configuration.LocalDbConnect))
                return value;

            using var dialog = new Form();
            dialog.Text = "Advanced Database Connection — " + context.PropertyDescriptor.DisplayName;
            dialog.Font = ArcShared.Forms.DesktopTypography.Regular;
            dialog.ClientSize = new Size(560, 220);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.MinimizeBox = dialog.MaximizeBox = false;

            var notice = new Label
            {
                Left = 15, Top = 12, Width = 530, Height = 60,
                Text = "SQLite history and profiles belong to this instance. Changes require a restart. This dialog validates settings without opening or moving database files."
            };
            var input = new TextBox
            {
                Left = 15, Top = 80, Width = 530, Height = 75,
                Multiline = true,
                Text = Convert.ToString(value) ?? string.Empty,
                ScrollBars = ScrollBars.Vertical
            };
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // The OK button has no DialogResult of its own, so a failed validation leaves the
            // dialog open. The dialog closes only when DialogResult is set after the configuration
            // has been updated.
            ok.Click += (_, _) =>
            {
                try
                {
                    var candidate = input.Text.Trim();
                    Configuration.ValidateDatabaseConnection(candidate);
                    // The validated text is passed to BindSqlite with the runtime paths and a
                    // default file name chosen by which property is being edited, and the bound
                    // result is what gets stored.
                    candidate = ArcUtils.ServerDataConnectionStrings.BindSqlite(
                        candidate,
                        ArcUtils.ServerDataRuntime.Paths,
                        property == nameof(Configuration.DbConnect)
                            ? "ArClusterDb.sqlite"
                            : "ArClusterLocalDb.sqlite");
                    if (property == nameof(Configuration.DbConnect))
                    {
                        cfg.DbConnect = candidate;
                    }
                    else
                    {
                        cfg.LocalDbConnect = candidate;
                    }
                    dialog.DialogResult = DialogResult.OK;
                }
                catch (ArgumentException ex)
                {
                    MessageBox.Show(dialog, ex.Message, "Invalid Connection String",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dialog, "Unable to validate the connection string: " + ex.Message, "Validation Failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            dialog.Controls.AddRange(new Control[] { notice, input, EditorButtonBar.Create(ok, cancel) });
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            dialog.ShowDialog();
            // Reading back from the configuration returns the bound string after OK and the
            // unchanged value after Cancel.
            return property == nameof(Configuration.DbConnect)
                ? cfg.DbConnect
                : cfg.LocalDbConnect;
        }
    }

    /// <summary>
    /// Custom editor for the MaintenanceTime property
    /// Provides UTC time selection with hour and minute dropdowns and a randomize button
    /// </summary>
    public sealed class MaintenanceTimeEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// Both lists start at the configuration's stored hour and minute. Both values are written
        /// back only on OK, and the returned value is the configuration's MaintenanceTime whichever
        /// way the dialog closes.
        /// </summary>
        public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
        {
            var cfg = context == null ? null : PropertyEditorOwner.Resolve<Configuration>(context.Instance, context.PropertyDescriptor!);
            if (cfg == null)
                return value;

            using var f = new Form();
            f.Text = "Maintenance Time (UTC)";
            f.Font = ArcShared.Forms.DesktopTypography.Regular;
            f.ClientSize = new Size(390, 175);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.MinimizeBox = false;
            f.MaximizeBox = false;

            // Create instruction label
            var lbl = new Label
            {
                Left = 15,
                Top = 12,
                Width = 360,
                Height = 40,
                Text = "Select the daily maintenance time in UTC. Randomizing the minute helps spread downloads across servers."
            };

            // Create hour dropdown (00-23)
            var hourCombo = new ComboBox
            {
                Left = 15,
                Top = 60,
                Width = 65,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            
            // Add hours 00-23
            for (int i = 0; i < 24; i++)
            {
                // Each item's index equals the number it shows, so SelectedIndex is read and
                // written directly as the hour.
                hourCombo.Items.Add(i.ToString("00"));
            }
            
            // Set initial selection
            hourCombo.SelectedIndex = cfg.ScheduledMaintenanceHour;

            // Create minute dropdown (00-59)
            var minuteCombo = new ComboBox
            {
                Left = 100,
                Top = 60,
                Width = 65,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            
            // Add minutes 00-59
            for (int i = 0; i < 60; i++)
            {
                minuteCombo.Items.Add(i.ToString("00"));
            }
            
            // Set initial selection
            minuteCombo.SelectedIndex = cfg.ScheduledMaintenanceMinute;

            // Separator between hour and minute
            var lblDisplay = new Label
            {
                Left = 85,
                Top = 63,
                Width = 15,
                Text = ":"
            };

            // Create randomize button
            var randomizeBtn = new Button
            {
                Left = 185,
                Top = 58,
                Width = 180,
                Text = "Randomize Minute"
            };
            
            // 240 is four times 60, so bytes 0 to 239 map onto each minute exactly four times, and
            // 240 to 255 are drawn again. For example, 245 is rejected and 130 gives minute 10. A
            // new generator is created and disposed on each click.
            randomizeBtn.Click += (s, e) =>
            {
                // Generate random minute using a bias-free draw over 0-59.
                using var generator = System.Security.Cryptography.RandomNumberGenerator.Create();
                var bytes = new byte[1];
                do
                {
                    generator.GetBytes(bytes);
                }
                while (bytes[0] >= 240);
                // Only the minute list changes; the chosen hour is left as it is.
                minuteCombo.SelectedIndex = bytes[0] % 60;
            };

            // Create OK and Cancel buttons
            var ok = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK
            };
            
            var cancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel
            };

            // Add controls to form
            f.Controls.Add(lbl);
            f.Controls.Add(hourCombo);
            f.Controls.Add(lblDisplay);
            f.Controls.Add(minuteCombo);
            f.Controls.Add(randomizeBtn);
            f.Controls.Add(EditorButtonBar.Create(ok, cancel));

            f.AcceptButton = ok;
            f.CancelButton = cancel;

            // Cancel or closing the dialog leaves both stored values untouched.
            if (f.ShowDialog() == DialogResult.OK)
            {
                // Save selected hour and minute
                cfg.ScheduledMaintenanceHour = hourCombo.SelectedIndex;
                cfg.ScheduledMaintenanceMinute = minuteCombo.SelectedIndex;
            }

            // The grid receives the configuration's MaintenanceTime rather than the incoming
            // value, so it reflects whatever hour and minute are now stored.
            return cfg.MaintenanceTime;
        }
    }
}

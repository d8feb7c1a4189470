/*
 * Builds the nested, expandable groups of settings shown in a property grid. SetupCacheView is a
 * custom type descriptor that exposes a chosen set of property descriptors taken from one or more
 * configuration objects. SetupCacheSection is a read-only descriptor whose value is another view,
 * so sections nest as collapsible groups. GetPropertyOwner routes each field to the object that
 * actually holds it: first through fieldOwners for fields merged in by WithFields, then through
 * owner. The static factories return top-level sections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ArcEngine;
using ArcServerConfig = ArcEngine.ArcServerConfig;

namespace ArcServer.ArcForms
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    internal sealed class SetupCacheView : CustomTypeDescriptor
    {
        /// <summary>
        /// Null for views that contain only sections; GetPropertyOwner then returns the view
        /// itself, which SetupCacheSection.GetValue ignores.
        /// </summary>
        private readonly object owner;
        private readonly PropertyDescriptorCollection properties;
        /// <summary>
        /// Keyed by property name, so merging a field whose name is already present makes Add
        /// throw.
        /// </summary>
        private readonly Dictionary<string, object> fieldOwners = new Dictionary<string, object>();
        internal SetupCacheView(object owner, params PropertyDescriptor[] properties)
        { this.owner = owner; this.properties = new PropertyDescriptorCollection(properties, true); }
        internal static PropertyDescriptor Api(ArcServerConfig.ReadOnlyApiCfg cfg)
        {
            var p = TypeDescriptor.GetProperties(cfg);
            // Copies the ReadOnlyToken descriptor with an extra editor attribute, so the grid
            // opens the token editor for that field.
            var token = TypeDescriptor.CreateProperty(typeof(ArcServerConfig.ReadOnlyApiCfg), p["ReadOnlyToken"],
                new EditorAttribute(typeof(ReadOnlyApiTokenEditor), typeof(System.Drawing.Design.UITypeEditor)));
            return Section("Read-only API", "Generate a token using the Read-only token editor. " +
                "Set a separate Diagnostics token to enable diagnostics.", new SetupCacheView(cfg,
                p["Enabled"],
                p["Address"],
                p["Port"],
                p["UseHttps"],
                token,
                p["DiagnosticsToken"]), "ReadOnlyApi");
        }
        internal static SetupCacheView Fields(object cfg, string names)
        {
            var original = TypeDescriptor.GetProperties(cfg);
            // Names are space-separated and kept in the given order; an unknown name throws, and
            // so does a doubled space, because the empty name finds no property.
            return new SetupCacheView(cfg, names.Split(' ').Select(n => original[n] ?? throw new InvalidOperationException("Unknown cache setting: " + n)).ToArray());
        }
        /// <summary>Combines this view's fields with selected fields from another configuration.</summary>
        internal SetupCacheView WithFields(object additionalOwner, string names)
        {
            var extra = TypeDescriptor.GetProperties(additionalOwner);
            var added = names.Split(' ').Select(n => extra[n] ?? throw new InvalidOperationException("Unknown setting: " + n)).ToArray();
            // The new view keeps this view's owner for its existing fields, and the added fields
            // are mapped to their own owner below.
            var result = new SetupCacheView(owner, properties.Cast<PropertyDescriptor>().Concat(added).ToArray());
            foreach (var pair in fieldOwners) result.fieldOwners.Add(pair.Key, pair.Value);
            foreach (var field in added) result.fieldOwners.Add(field.Name, additionalOwner);
            return result;
        }
        internal static PropertyDescriptor Reference(ArcServerConfig.Caches.CacheCfgManager cfg, ArcServerConfig.Configuration configuration, bool ipMigrated)
        {
            var parts = new SetupCacheView(null,
                Section("Downloaded reference lists", "Country, frequency, callsign and cluster reference datasets. Keep each source address with its download setting.",
                    Fields(cfg, "Cty BandMode DxCluster Foc Lotw MasterCall Top100")),
                Section("Callsign lookup services", "Local callbook downloads and online callsign lookups.",
                    new SetupCacheView(configuration,
                        Section("US / Canadian Callbook", "Weekly callsign database refresh, download sources and optional legacy export.",
                            Fields(cfg.Callbook, "FccUrl VeUrl BuildArc4Callbook").WithFields(configuration, "AutoFccVeCallsignDB"), "Callbook"),
                        TypeDescriptor.GetProperties(configuration)["HamMelmelio"],
                        TypeDescriptor.GetProperties(configuration)["Qrz"])),
                Section("Downloaded block lists", "Managed base policy lists. Edit local additions using Content / call lists; local My*.dat files are preserved.",
                    Fields(cfg, "BadWord CallBlock ConnectBlock DxSpotBlock")),
                Section("Advanced / compatibility", "Custom source migration overrides. Legacy IP-file settings are shown only until successful Security migration; current rules are administered under Security.",
                    Fields(cfg, ipMigrated ? "CustomDatasetSources" : "CustomDatasetSources IpLockout")));
            return Section("Reference Data", "Downloaded reference datasets and block lists. Local chat-group options are hidden from Setup.", parts, "Caches");
        }
        internal static PropertyDescriptor History(ArcServerConfig.Caches.CacheCfgManager cfg)
        { return Section("History and Database Retention", "Database history and memory cache limits. Application/protocol log files are configured separately under Log Retention.", Fields(cfg, "Dx Ann Talk Wx Wwv Wcy Log User Mail Node"), "HistoryRetention"); }
        internal static PropertyDescriptor Configuration(ArcServerConfig.Configuration cfg)
        { return Section("Configuration", "Node location, maintenance, startup and advanced database connections.",
            new SetupCacheView(null,
                Section("Node identity and location", "Location resolved from the server callsign and loaded reference data.", Fields(cfg, "Cont Cty StateProvince")),
                Section("Maintenance and startup", "Daily maintenance schedule and startup loading behavior.", Fields(cfg, "MaintenanceTime LazyLoad")),
                Section("Advanced database connections", "Changes require a restart. Changing paths does not move data.", Fields(cfg, "DbConnect LocalDbConnect")))); }
        internal static PropertyDescriptor Protocol(ArcServerConfig.ArcServerCfg cfg)
        { return Section("Cluster Protocol", "Protocol negotiation, topology synchronization and legacy compatibility.",
            new SetupCacheView(null,
                Section("Protocol settings", "PCXX, PC9X and legacy synchronization settings.", Fields(cfg.PcxxCfg, "EnableNodeUserProtocol LogOutboundNodeUser EnablePc9x PreferPc9xForArc6 Pc9xPublicIpv4Address Pc9xSysopRecipients Legacy5499IdentityPeers")),
                Section("Legacy compatibility", "Optional alternate callsign for legacy ARC4 passive connections.", Fields(cfg.Configuration, "Alias"))), "PcxxCfg"); }
        internal static PropertyDescriptor Spots(ArcServerConfig.SpotProcessingCfg cfg)
        { return Section("Spot Processing", "Spot handling and history request limits.", new SetupCacheView(null, Section("History request limits", "Maximum results returned per user request; these do not control database retention.", Fields(cfg, "MaxNmbrAnnSpots MaxNmbrDxSpots MaxNmbrTalkSpots MaxNmbrWwvSpots MaxNmbrWcySpots MaxNmbrWxSpots"))), "SpotProcessing"); }
        internal static PropertyDescriptor Section(string title, string description, SetupCacheView value, string name = null)
        { return new SetupCacheSection(name ?? title, title, description, value); }
        /// <summary>
        /// Returning ExpandableObjectConverter lets the grid show a plus sign and expand the view's
        /// properties.
        /// </summary>
        public override TypeConverter GetConverter() { return new ExpandableObjectConverter(); }
        public override PropertyDescriptorCollection GetProperties() { return properties; }
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return properties; }
        /// <summary>
        /// The lookup order is field-specific owner, then the view's owner, then the view itself
        /// when owner is null.
        /// </summary>
        public override object GetPropertyOwner(PropertyDescriptor pd) { object value; return pd != null && fieldOwners.TryGetValue(pd.Name, out value) ? value : owner ?? (object)this; }
        public override string ToString() { return "Expand to configure"; }
    }
    internal sealed class SetupCacheSection : PropertyDescriptor
    {
        private readonly SetupCacheView value;
        /// <summary>
        /// The title and description reach the grid through DisplayName and Description attributes,
        /// while the name stays separate.
        /// </summary>
        internal SetupCacheSection(string name, string title, string description, SetupCacheView value) : base(name, new Attribute[] { new DisplayNameAttribute(title), new DescriptionAttribute(description) }) { this.value = value; }
        public override Type ComponentType { get { return typeof(object); } }
        public override System.Type PropertyType { get { return typeof(SetupCacheView); } }
        public override bool IsReadOnly { get { return true; } }
        /// <summary>
        /// Every component gets the same nested view; the component argument is ignored.
        /// </summary>
        public override object GetValue(object component) { return value; }
        /// <summary>
        /// The section is read-only, so assignments are ignored; only fields inside the nested view
        /// can be edited.
        /// </summary>
        public override void SetValue(object component, object value) { }
        public override bool CanResetValue(object component) { return false; }
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) { return false; }
    }
}

/*
 * Shows a SecurityCfg in a property grid as read-only, expandable titled groups instead of a flat
 * list. SetupSecurityProperty stands in for an existing ArcServerCfg descriptor and always returns
 * the same SetupSecurityView. That view exposes ten SecurityGroupProperty rows, each returning a
 * SecurityGroup that holds a subset of SecurityCfg's own descriptors. Because SecurityGroup
 * reports the SecurityCfg instance as the owner of its properties, the grid reads and writes the
 * real settings. The wrapper descriptors ignore SetValue and never swap objects. Views and groups
 * are built once, so they keep the cfg given at construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using ArcEngine.ArcServerConfig;

namespace ArcServer.ArcForms
{
    internal sealed class SetupSecurityProperty : PropertyDescriptor
    {
        private readonly SetupSecurityView view;

        /// <summary>
        /// Takes its name and attributes from the original descriptor but builds the view once over
        /// the given cfg; every later GetValue returns that same view.
        /// </summary>
        internal SetupSecurityProperty(PropertyDescriptor original, SecurityCfg cfg)
            : base(original)
        {
            view = new SetupSecurityView(cfg);
        }

        public override Type ComponentType { get { return typeof(ArcServerCfg); } }
        public override Type PropertyType { get { return typeof(SetupSecurityView); } }
        public override bool IsReadOnly { get { return true; } }
        /// <summary>
        /// The component argument is ignored, so the value always reflects the cfg captured at
        /// construction rather than the object the grid passes in.
        /// </summary>
        public override object GetValue(object component) { return view; }
        public override void SetValue(object component, object value) { }
        public override bool CanResetValue(object component) { return false; }
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) { return true; }
    }

    /// <summary>
    /// The converter lets the grid expand the view into its group rows instead of showing it as a
    /// single value.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    internal sealed class SetupSecurityView : CustomTypeDescriptor
    {
        private readonly PropertyDescriptorCollection properties;

        internal SetupSecurityView(SecurityCfg cfg)
        {
            // Each entry gives a title, a description and space-separated SecurityCfg property
            // names in display order. Every name must match a SecurityCfg property exactly, or
            // building the group throws. The true argument makes the collection read-only.
            properties = new PropertyDescriptorCollection(new PropertyDescriptor[]
            {
                Group(cfg, "Spot submission limits", "Limits ordinary spots by spotter callsign and public IP before storage and forwarding. Skimmer and DXTEST traffic are excluded.", "SpotMode SpotLimit IpSpotLimit SpotWindowSeconds SpotCooldownSeconds"),
                Group(cfg, "Repeated DX-station spots", "Checks repeated spots for a DX station across all spotters, including frequency and comment repetition. Popular stations can produce legitimate bursts; review Observe decisions before enforcing.", "StationMode StationSpotLimit StationWindowSeconds StationFrequencyLimit StationFrequencyWindowSeconds StationCommentLimit StationCommentWindowSeconds StationCooldownSeconds"),
                Group(cfg, "Peer sender verification", "Checks remote spotter consistency against complete PC92 topology. This is not authentication; incomplete or expired topology does not cause rejection.", "SenderMode"),
                Group(cfg, "IP blocking", "Manual spot/user IP rules and imported inbound connection rules have separate scopes and modes. Imported rules preserve legacy incoming peer and user enforcement; old files cease to be active after migration.", "IpBlockMode BlockedIps LegacyInboundIpMode LegacyInboundBlockedIps"),
                Group(cfg, "Managed IP Block Feeds", "Six independent HTTPS feeds. New configurations default Tor feeds to Observe, DXSpider global and curated to Enforce, and custom feeds to Off. Excluded source networks apply per feed. The built-in DXSpider global and curated feeds exclude private IPv4 ranges by default. Enforce rejects non-excluded matches after callsign entry. Failed downloads retain the last validated copy for that URL.", "IpFeed1 IpFeed2 IpFeed3 IpFeed4 IpFeed5 IpFeed6"),
                Group(cfg, "Persistent-client IP quarantine", "Temporary exact-IP protection for sustained repeated login penalties. Enforce by default; drops new local user sockets early. Fixed expiry and manual clear in Security Monitor; does not block peers or remote spots.", "IpQuarantineMode IpQuarantineEpisodes IpQuarantineRejectedLogins IpQuarantineWindowSeconds IpQuarantineDurationSeconds"),
                Group(cfg, "Login and reconnect protection", "Local Telnet login-attempt limits, fixed cooldown and optional retry escalation. Peer-node handshakes are excluded. Escalation Enforce extends an actual cooldown only when Login protection is Enforce; Observe models it without changing admission.", "LoginMode LoginLimit IpLoginLimit LoginWindowSeconds LoginCooldownSeconds ReconnectEscalationMode ReconnectPenaltyStepSeconds ReconnectMaxPenaltySeconds ReconnectGeometric"),
                Group(cfg, "Concurrent user sessions", "Limits simultaneous local Telnet sessions by base user callsign and public IP. Peer, feed and RF connections are excluded.", "SessionMode SessionLimit IpSessionLimit"),
                Group(cfg, "User command limits", "Counts commands per local Telnet session. Independent identical-command protection remains active.", "CommandMode CommandLimit CommandWindowSeconds"),
                Group(cfg, "Local spot permissions and warm-up", "Optional callsign-list permission and post-login warm-up share the Registered/Trusted lists. Off disables each check; Observe permits spots; Enforce applies the chosen check. List membership exempts warm-up but never bypasses flood, IP, login or session limits. There is no account-registration workflow.", "RegistrationMode RegisteredCallsigns TrustedCallsigns ProbationMode ProbationSeconds"),
            }, true);
        }

        private static PropertyDescriptor Group(SecurityCfg cfg, string title, string description, string names)
        {
            return new SecurityGroupProperty(title, description, new SecurityGroup(cfg, names));
        }

        public override TypeConverter GetConverter() { return new ExpandableObjectConverter(); }
        public override PropertyDescriptorCollection GetProperties() { return properties; }
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return properties; }
        /// <summary>
        /// The group descriptors belong to this view, so the view itself is their owner.
        /// </summary>
        public override object GetPropertyOwner(PropertyDescriptor pd) { return this; }
        /// <summary>
        /// This text is what the collapsed row shows next to the property name.
        /// </summary>
        public override string ToString() { return "Recommended defaults suit normal use; tune only when monitoring shows a specific problem"; }
    }

    [TypeConverter(typeof(ExpandableObjectConverter))]
    internal sealed class SecurityGroup : CustomTypeDescriptor
    {
        private readonly SecurityCfg cfg;
        private readonly PropertyDescriptorCollection properties;

        /// <summary>
        /// Names are split on single spaces, so a doubled space yields an empty name. That name, or
        /// any misspelt one, fails the lookup and throws InvalidOperationException when the view is
        /// built rather than being silently dropped.
        /// </summary>
        internal SecurityGroup(SecurityCfg cfg, string names)
        {
            this.cfg = cfg;
            PropertyDescriptorCollection original = TypeDescriptor.GetProperties(typeof(SecurityCfg));
            properties = new PropertyDescriptorCollection(names.Split(' ').Select(name =>
            {
                PropertyDescriptor descriptor = original[name]
                    ?? throw new InvalidOperationException("Unknown security property: " + name);
                // The four list-valued settings are copied with SecurityListEditor attached as
                // their editor; all other descriptors are reused unchanged.
                return name == "BlockedIps" || name == "LegacyInboundBlockedIps" ||
                       name == "RegisteredCallsigns" || name == "TrustedCallsigns"
                    ? TypeDescriptor.CreateProperty(typeof(SecurityCfg), descriptor, new EditorAttribute(typeof(SecurityListEditor), typeof(UITypeEditor)))
                    : descriptor;
            }).ToArray(), true);
        }

        public override TypeConverter GetConverter() { return new ExpandableObjectConverter(); }
        public override PropertyDescriptorCollection GetProperties() { return properties; }
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return properties; }
        /// <summary>
        /// Returning cfg makes the grid apply these SecurityCfg descriptors to the real settings
        /// object instead of to this wrapper.
        /// </summary>
        public override object GetPropertyOwner(PropertyDescriptor pd) { return cfg; }
        /// <summary>
        /// This text appears on each collapsed group row.
        /// </summary>
        public override string ToString() { return "Expand to configure"; }
    }

    internal sealed class SecurityGroupProperty : PropertyDescriptor
    {
        private readonly SecurityGroup group;

        /// <summary>
        /// The title serves as both the descriptor name and display name, and the description
        /// appears in the grid's help area for the group row. Two groups with the same title would
        /// therefore share a name.
        /// </summary>
        internal SecurityGroupProperty(string title, string description, SecurityGroup group)
            : base(title, new Attribute[] { new DisplayNameAttribute(title), new DescriptionAttribute(description) })
        {
            this.group = group;
        }

        public override Type ComponentType { get { return typeof(SetupSecurityView); } }
        public override Type PropertyType { get { return typeof(SecurityGroup); } }
        public override bool IsReadOnly { get { return true; } }
        /// <summary>
        /// Always returns the group fixed at construction, whatever component is passed.
        /// </summary>
        public override object GetValue(object component) { return group; }
        public override void SetValue(object component, object value) { }
        public override bool CanResetValue(object component) { return false; }
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) { return true; }
    }
}

/*
 * Holds the operator-tunable security settings, which a property grid shows as expandable groups
 * with display names and help text. ManagedIpFeedSettings describes one HTTPS IP feed: its setters
 * check and normalize input, and throw on bad input so the previous value stays. SecurityCfg holds
 * modes, limits and windows, and keeps its IP and callsign lists as parsed objects that each set
 * replaces whole. Its internal Match and IsRegistered helpers read those lists directly. The Feed
 * 3 and Feed 4 slots give any assigned feed a 15-minute default interval and the URL whose
 * private-network exclusion applies by default.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using ArcShared.ArcUtils;
using System.Xml.Serialization;
using ArcEngine.ArcObjs;
using System.Linq;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>One operator-managed HTTPS IP feed.</summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class ManagedIpFeedSettings
    {
        /// <summary>
        /// Starts empty, which leaves the slot inactive; once set through Url it holds the
        /// normalized absolute URI.
        /// </summary>
        private string url = "";
        /// <summary>
        /// Holds the trimmed, checked name; an empty value makes ToString return "Unassigned".
        /// </summary>
        private string name = "";
        /// <summary>
        /// Null means no interval was set, so the getter falls back to
        /// DefaultRefreshIntervalMinutes.
        /// </summary>
        private int? refreshIntervalMinutes;
        /// <summary>
        /// Used only when no explicit list is set and the URL equals DefaultExclusionUrl.
        /// </summary>
        private static readonly IpNetworkList PrivateIpv4Networks = IpNetworkList.Parse("10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16");
        /// <summary>
        /// Null and empty differ here: null means never set, so the URL-based default may apply;
        /// any parsed list, even an empty one, is explicit.
        /// </summary>
        private IpNetworkList excludedNetworks;

        /// <summary>Interval used until one is set explicitly.</summary>
        internal int DefaultRefreshIntervalMinutes { get; set; } = 60;

        /// <summary>Feed URL for which private IPv4 networks are excluded until a list is set.</summary>
        internal string DefaultExclusionUrl { get; set; }

        /// <summary>
        /// Recomputed on each read, so changing Url or DefaultExclusionUrl switches the default on
        /// or off. Example: Feed 3 with its global URL and no list yields the three private ranges;
        /// after Url changes to another address, the result is null and nothing is excluded.
        /// </summary>
        private IpNetworkList EffectiveExclusions
        {
            get
            {
                // Reads the field once, so the null check and the returned value use the same
                // list.
                var value = excludedNetworks;
                // An explicit list always wins, even an empty one; the private-network default
                // applies only while excludedNetworks is null.
                if (value == null && string.Equals(Url, DefaultExclusionUrl, StringComparison.Ordinal))
                {
                    // The same static instance is shared by every feed that falls back to the
                    // default.
                    value = PrivateIpv4Networks;
                }
                // Can be null when there is no explicit list and the URL does not match, which is
                // why callers use the null-conditional operator.
                return value;
            }
        }

        /// <summary>Matching sources are removed only from this feed.</summary>
        [DisplayName("Excluded source networks")]
        [Description("Use … to edit IPv4 or IPv6 addresses and CIDR ranges. A matching source bypasses this feed only. Other login rules still apply. Remove all entries to turn off exclusions for this feed.")]
        [Editor("ArcServer.ArcForms.SecurityListEditor, ArcServer", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public string ExcludedSourceNetworks
        {
            // A null effective list shows as an empty string, and line breaks become ", " for a
            // one-line grid display.
            get { return EffectiveExclusions?.Text.Replace("\r\n", ", ") ?? ""; }
            // Any set, including an empty string, makes the list explicit and replaces the
            // private-network default.
            set { excludedNetworks = IpNetworkList.Parse(value); }
        }

        /// <summary>Persist all explicit lists, including empty ones.</summary>
        public bool ShouldSerializeExcludedSourceNetworks() => excludedNetworks != null;

        /// <summary>
        /// Returns null when there is no effective exclusion list.
        /// </summary>
        internal string MatchExclusion(string address) => EffectiveExclusions?.Match(address);

        /// <summary>Polling cadence.</summary>
        [DisplayName("Refresh interval (minutes)")]
        [Description("Minutes between download attempts while enabled. Enter 1 to 1440.")]
        public int RefreshIntervalMinutes
        {
            // Until a value is set, the getter follows DefaultRefreshIntervalMinutes, which the
            // owning slot can change later.
            get { return refreshIntervalMinutes ?? DefaultRefreshIntervalMinutes; }
            // Once set, the stored value wins over any later change to
            // DefaultRefreshIntervalMinutes.
            set
            {
                // Values outside 1 to 1440 throw and the previous interval is kept; 1440 minutes
                // is one day.
                if (value < 1 || value > 1440)
                {
                    // The field is not touched before the throw. Example: 0 or 1441 throws, while
                    // 1 and 1440 are accepted.
                    throw new ArgumentOutOfRangeException(nameof(value), "Use a refresh interval from 1 to 1440 minutes.");
                }
                // Example: a Feed 3 set to 30 reports 30 even though its slot default is 15.
                refreshIntervalMinutes = value;
            }
        }

        /// <summary>Display label; invalid edits keep the previous name.</summary>
        [Description("Name displayed in Security Monitor. Blank uses the slot number.")]
        public string Name
        {
            // Returns the trimmed form, so a name read back may differ from the text that was
            // entered.
            get { return name; }
            // Validation runs on the cleaned text, so only the trimmed length counts.
            set
            {
                // Null becomes empty and surrounding spaces are removed before the 48-character
                // limit is checked.
                var cleaned = (value ?? "").Trim();
                // Example: "  Tor exits  " trims to 9 characters and is accepted, while a name
                // with an embedded tab fails because a tab is a control character.
                if (cleaned.Length > 48 || Array.Exists(cleaned.ToCharArray(), char.IsControl))
                {
                    // Thrown before assignment, so the old name remains.
                    throw new ArgumentException("Use a feed name of up to 48 characters without control characters.");
                }
                // An all-space name becomes empty, which makes ToString fall back to "Unassigned".
                name = cleaned;
            }
        }

        /// <summary>HTTPS feed URL; invalid edits keep the previous address.</summary>
        [DisplayName("HTTPS URL")]
        [Description("Plain-text IPv4, IPv6 or CIDR list. Blank leaves this slot inactive.")]
        public string Url
        {
            // Empty when blank, otherwise the AbsoluteUri form stored by the setter.
            get { return url; }
            set
            {
                // Null and whitespace-only input both reduce to empty and take the blank branch.
                var cleaned = (value ?? "").Trim();
                // A blank URL is accepted and leaves the slot inactive.
                if (cleaned.Length == 0)
                {
                    // A blank URL returns before any URI checks, so it never throws.
                    url = "";
                    return;
                }
                // The URL must be absolute HTTPS with a host and no user info or fragment;
                // anything else throws and keeps the previous URL.
                if (cleaned.Length > 2048 || !Uri.TryCreate(cleaned, UriKind.Absolute, out var uri) ||
                    uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0 ||
                    uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
                {
                    // The 2048-character limit is checked before parsing, and any single failed
                    // condition rejects the whole edit.
                    throw new ArgumentException("Use an absolute HTTPS URL without embedded credentials or a fragment.");
                }
                // The normalized absolute form is stored, so the comparison with
                // DefaultExclusionUrl is an exact ordinal match on that form.
                url = uri.AbsoluteUri;
            }
        }

        /// <summary>
        /// A plain auto-property with no checks; a new instance starts at the enum's default value.
        /// </summary>
        [Description("Observe records matches after callsign entry. Enforce records and rejects matching new inbound Telnet user logins.")]
        public ManagedIpFeedMode Mode { get; set; }

        /// <summary>
        /// An empty name shows as "Unassigned".
        /// </summary>
        public override string ToString() => name.Length > 0 ? name : "Unassigned";
    }

    /// <summary>Central safeguards for spam, CPU and table-use abuse.</summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class SecurityCfg
    {
        /// <summary>
        /// Feed 2 builds its URL from this prefix, so the prefix must end with a slash.
        /// </summary>
        private const string DxSpiderFeeds = "https://feeds.example/security/feeds/dxspider/";
        /// <summary>
        /// Serves as Feed 3's URL and as its DefaultExclusionUrl. The ordinal comparison needs this
        /// text to equal the AbsoluteUri form that Url stores.
        /// </summary>
        private const string DxSpiderGlobal = "https://feeds.example/security/feeds/dxspider/badip.global";
        /// <summary>
        /// Same role for Feed 4: its URL and its private-network exclusion key.
        /// </summary>
        private const string DxSpiderCurated = "https://feeds.example/security/feeds/dxspider/badip.curated";

        /// <summary>
        /// Defaults to Enforce, while several spot-related modes below default to Observe.
        /// </summary>
        [DisplayName("IP block mode")]
        [Description("Observe reports matching manual IP rules without rejecting traffic. Enforce rejects matching incoming Telnet users and suppresses ordinary spots whose local socket or reported spotter IP matches. Peer connections are not disconnected by these manual rules. Imported inbound IP rules have a separate mode and preserve legacy incoming user/peer enforcement.")]
        public SecurityMode IpBlockMode { get; set; } = SecurityMode.Enforce;

        /// <summary>
        /// Replacing the text replaces the whole parsed list. No entries are merged with the
        /// previous ones.
        /// </summary>
        [DisplayName("Manual blocked IPs / CIDRs")]
        [Description("IPv4/IPv6 addresses or CIDR ranges, separated by spaces, commas, semicolons or new lines. Empty means no additional rules. Invalid edits are refused; up to 4096 distinct ranges. Private addresses can be blocked explicitly. Host bits are normalized. No DNS names or ports.")]
        public string BlockedIps
        {
            // Returns the list's own Text, which can differ from what was typed, such as host bits
            // normalized as the description states.
            get { return blockedIps.Text; }
            // If Parse throws, the assignment never runs and the previous list stays active.
            set { blockedIps = IpNetworkList.Parse(value); }
        }
        /// <summary>
        /// Starts as a parsed empty list so MatchBlockedIp never sees a null list.
        /// </summary>
        private IpNetworkList blockedIps = IpNetworkList.Parse("");
        /// <summary>
        /// Delegates to the parsed list; the field is never null here because it starts parsed and
        /// is only replaced by a Parse result.
        /// </summary>
        internal string MatchBlockedIp(string ip) => blockedIps.Match(ip);
        /// <summary>
        /// Hidden from the property grid; it is still a public read/write property.
        /// </summary>
        [Browsable(false)]
        public int LegacyIpMigrationRevision { get; set; }

        /// <summary>
        /// Has no initializer, unlike the other modes, so it starts at the enum's default value.
        /// </summary>
        [DisplayName("Imported inbound IP block mode")]
        [Description("Legacy IP lockouts imported into Security. Enforce preserves their previous rejection of incoming users and peers. Independent of manual spot-IP rules; does not filter remote spots. Off disables only this imported policy.")]
        public SecurityMode LegacyInboundIpMode { get; set; }

        /// <summary>
        /// Separate from BlockedIps; the two lists and their modes are matched independently.
        /// </summary>
        [DisplayName("Imported inbound IPs / CIDRs")]
        [Description("Rules imported from IpLockout.dat and MyIpLockout.dat. Edit here after migration; legacy files are retained as evidence but no longer loaded or downloaded. IPv4/IPv6/CIDR syntax is the same as manual IP rules.")]
        public string LegacyInboundBlockedIps
        {
            // Same read-back behavior as BlockedIps: the parsed list's Text is returned.
            get { return legacyInboundIps.Text; }
            // A failed parse leaves the imported rules unchanged.
            set { legacyInboundIps = IpNetworkList.Parse(value); }
        }
        /// <summary>
        /// Starts as a parsed empty list so MatchLegacyInboundIp never sees a null list.
        /// </summary>
        private IpNetworkList legacyInboundIps = IpNetworkList.Parse("");
        /// <summary>
        /// Reads only the imported list; manual rules are checked through MatchBlockedIp.
        /// </summary>
        internal string MatchLegacyInboundIp(string ip) => legacyInboundIps.Match(ip);

        /// <summary>
        /// Default Enforce pairs with the limits below: 6 attempts per callsign and 18 per public
        /// IP within a 30-second window, then a 60-second cooldown.
        /// </summary>
        [DisplayName("Login protection mode")]
        [Description("Observe logs rapid local Telnet user login attempts; Enforce rejects attempts during a temporary cooldown. Peer handshakes are excluded. Unexpired identity state is checkpointed across restarts.")]
        public SecurityMode LoginMode { get; set; } = SecurityMode.Enforce;

        /// <summary>
        /// A plain auto-property; the range in the description is not checked in this class.
        /// </summary>
        [DisplayName("Logins per user callsign")]
        [Description("Maximum local Telnet user login attempts per base callsign in the login window. Numeric SSIDs count together; peer-node connections are excluded. Range 1–1000.")]
        public int LoginLimit { get; set; } = 6;

        /// <summary>
        /// The default of 18 is three times LoginLimit's 6, giving room for several users behind
        /// one public IP.
        /// </summary>
        [DisplayName("Logins per public IP")]
        [Description("Maximum local user login attempts sharing one public socket IP in the window. Set higher for shared networks. Private and hairpin addresses are excluded. Range 1–3000.")]
        public int IpLoginLimit { get; set; } = 18;

        /// <summary>
        /// Shared by both login limits; a longer window makes each limit stricter.
        /// </summary>
        [DisplayName("Login window (seconds)")]
        [Description("Local login attempt window in seconds, range 1–300.")]
        public int LoginWindowSeconds { get; set; } = 30;

        /// <summary>
        /// The base cooldown that reconnect escalation may extend, up to
        /// ReconnectMaxPenaltySeconds.
        /// </summary>
        [DisplayName("Login cooldown (seconds)")]
        [Description("Fixed base login cooldown in seconds, range 1–600. Optional reconnect escalation can extend it within an absolute cap; escalation Observe/Off leaves this duration unchanged.")]
        public int LoginCooldownSeconds { get; set; } = 60;

        /// <summary>
        /// Defaults to Observe, so the command limit only reports until an operator switches it on.
        /// </summary>
        [DisplayName("Command protection mode")]
        [Description("Observe reports excessive total commands per local Telnet session, including changing commands. Enforce disconnects the session before the excess command is queued. Existing identical-command protection remains active independently.")]
        public SecurityMode CommandMode { get; set; } = SecurityMode.Observe;

        /// <summary>
        /// With the defaults, the 28th nonempty command within 20 seconds exceeds the limit.
        /// </summary>
        [DisplayName("Commands per session")]
        [Description("Maximum nonempty commands per local Telnet session in the command window. Range 1–10000. Default 27; review Observe decisions for legitimate logging software before enforcing.")]
        public int CommandLimit { get; set; } = 27;

        /// <summary>
        /// Rolling window paired with CommandLimit; both are plain values with no cross-check here.
        /// </summary>
        [DisplayName("Command window (seconds)")]
        [Description("Rolling command-counting window, range 1–300 seconds. Login text and peer/feed traffic are excluded.")]
        public int CommandWindowSeconds { get; set; } = 20;

        /// <summary>
        /// Controls admission only, which is why the description says that changing it leaves
        /// existing sessions open.
        /// </summary>
        [DisplayName("Concurrent-session protection mode")]
        [Description("Observe reports excess simultaneous local Telnet user sessions; Enforce refuses the additional login before loading its profile. Counts include sessions admitted while Off or Observe. Existing sessions are not disconnected when the mode changes. Peer/feed/RF connections are excluded.")]
        public SecurityMode SessionMode { get; set; } = SecurityMode.Enforce;

        /// <summary>
        /// Default 3 simultaneous sessions per base callsign.
        /// </summary>
        [DisplayName("Concurrent sessions per user callsign")]
        [Description("Maximum simultaneous local Telnet sessions per base user callsign. Numeric SSIDs count together; peer, feed and RF connections are excluded. Range 1–1000. Default 3.")]
        public int SessionLimit { get; set; } = 3;

        /// <summary>
        /// Default 24 per public IP, well above the per-callsign limit.
        /// </summary>
        [DisplayName("Concurrent sessions per public IP")]
        [Description("Maximum simultaneous local Telnet sessions sharing a public socket IP. Range 1–3000. Default 24 allows for shared networks. Private/hairpin IPs are excluded from this aggregate limit.")]
        public int IpSessionLimit { get; set; } = 24;

        /// <summary>
        /// Registered and Trusted lists exempt users from this warm-up through IsRegistered.
        /// </summary>
        [DisplayName("Unlisted-user spot warm-up mode")]
        [Description("Local Telnet users absent from Registered and Trusted callsigns have a short spot warm-up after each successful login. This does not require account registration. Observe warns but delivers; Enforce refuses spots before storage/forwarding. Read access and other commands remain available. Reconnecting restarts the warm-up. Peer, RF, skimmer and DXTEST traffic are excluded.")]
        public SecurityMode ProbationMode { get; set; } = SecurityMode.Observe;

        /// <summary>
        /// With the default 65, a spot sent 60 seconds after login is still inside the warm-up.
        /// </summary>
        [DisplayName("Spot warm-up (seconds)")]
        [Description("Warm-up after local Telnet login, range 1–300 seconds. Default 65. Measured from completed local login; Registered and Trusted callsigns are exempt.")]
        public int ProbationSeconds { get; set; } = 65;

        /// <summary>
        /// Defaults to Off, so the callsign lists have no effect on spot permission until the mode
        /// is changed.
        /// </summary>
        [DisplayName("Spot permission-list mode")]
        [Description("Optional local Telnet callsign-list policy for spot submission; no account-registration workflow is provided. Observe records unlisted user callsigns without requiring registration; Off disables these observations. Enforce requires a callsign in Registered or Trusted callsigns before publishing spots. Users can still log in and read traffic. This is a callsign policy, not password authentication. It does not apply to remote peer spots.")]
        public SecurityMode RegistrationMode { get; set; } = SecurityMode.Off;

        /// <summary>
        /// Parsed into a SecurityCallsignList on each set, as with the IP lists.
        /// </summary>
        [DisplayName("Registered callsigns")]
        [Description("Local user callsigns explicitly permitted by the Spot permission-list policy; numeric SSIDs share their base callsign. List membership satisfies the permission-list requirement and exempts login spot warm-up only. Rate, IP, station and session limits still apply. Separate with spaces, commas, semicolons or new lines; no wildcards. Invalid edits retain the previous list; maximum 4096 callsigns.")]
        public string RegisteredCallsigns
        {
            // Reads through the volatile field, so the latest assigned list is seen.
            get { return registered.Text; }
            // A failed parse throws before assignment, keeping the old list, as the description
            // states.
            set { registered = SecurityCallsignList.Parse(value); }
        }

        /// <summary>
        /// Kept separate from Registered, but both count for IsRegistered.
        /// </summary>
        [DisplayName("Trusted callsigns")]
        [Description("Listed trusted user callsigns also satisfy the spot permission-list requirement and are exempt from login spot warm-up. Trust does not bypass any flood, reconnect, IP or session protection and does not authenticate a callsign. Same list syntax/limits as Registered callsigns.")]
        public string TrustedCallsigns
        {
            // Same read-back behavior as RegisteredCallsigns.
            get { return trusted.Text; }
            // Replaces the whole trusted list; a failed parse keeps the previous one.
            set { trusted = SecurityCallsignList.Parse(value); }
        }

        /// <summary>
        /// Volatile so readers on other threads see a newly parsed list when it is replaced,
        /// without locking.
        /// </summary>
        private volatile SecurityCallsignList registered = SecurityCallsignList.Parse("");
        /// <summary>
        /// Starts as a parsed empty list, so IsRegistered never dereferences null.
        /// </summary>
        private volatile SecurityCallsignList trusted = SecurityCallsignList.Parse("");
        /// <summary>
        /// A trusted callsign also counts as registered.
        /// </summary>
        internal bool IsRegistered(string call) => registered.Contains(call) || trusted.Contains(call);

        /// <summary>
        /// Defaults to Enforce, but its description ties the applied effect to Login protection's
        /// current mode.
        /// </summary>
        [DisplayName("Reconnect escalation mode")]
        [Description("Extends an active local login cooldown on rejected retries. Observe tracks/logs a proposed extension without altering admission; Enforce applies it within Login protection's current mode. Off keeps the fixed cooldown. Registered/trusted users are not exempt. Unexpired penalties retain their original deadlines across restarts.")]
        public SecurityMode ReconnectEscalationMode { get; set; } = SecurityMode.Enforce;

        /// <summary>
        /// Example from the descriptions: with defaults, a retry during a 60-second cooldown adds
        /// 90 seconds, and the total stays within the 600-second maximum.
        /// </summary>
        [DisplayName("Reconnect penalty step (seconds)")]
        [Description("Seconds added for an attempt during an active login penalty, range 1–300. Default 90. Applies only to retries during an active login cooldown.")]
        public int ReconnectPenaltyStepSeconds { get; set; } = 90;

        /// <summary>
        /// The cap is measured from the original penalty, so repeated retries cannot push recovery
        /// past it.
        /// </summary>
        [DisplayName("Reconnect maximum penalty (seconds)")]
        [Description("Absolute recovery deadline measured from the original penalty, range 1–3600. At least the fixed Login cooldown is retained. Default 600. Retries cannot move this deadline; recovery does not depend on a quiet interval.")]
        public int ReconnectMaxPenaltySeconds { get; set; } = 600;

        /// <summary>
        /// Example as described: 40 seconds remaining doubles to 80, plus the 90-second step gives
        /// 170, still bounded by the original absolute deadline.
        /// </summary>
        [DisplayName("Geometric reconnect escalation")]
        [Description("When enabled, double remaining penalty time before adding the step, still bounded by the original absolute deadline. Default false.")]
        public bool ReconnectGeometric { get; set; }

        /// <summary>
        /// Defaults to Enforce, with the episode and rejection thresholds below both required.
        /// </summary>
        [DisplayName("Persistent-client IP quarantine mode")]
        [Description("Exact public-IP quarantine after repeated enforced login cooldown episodes and rejected logins. Observe models without early rejection; Enforce applies active models and drops new local Telnet sockets before login. Peers and spots are excluded. Fixed expiry and manual clear; unexpired state survives restart. Off clears state.")]
        public SecurityMode IpQuarantineMode { get; set; } = SecurityMode.Enforce;

        /// <summary>
        /// Default 2 distinct cooldown episodes from the same socket IP.
        /// </summary>
        [DisplayName("Quarantine cooldown episodes")]
        [Description("Distinct enforced login penalties associated with the same socket IP, from callsign or IP limits; range 2-20. Paired penalties and retries within one episode are not extra episodes. Default 2.")]
        public int IpQuarantineEpisodes { get; set; } = 2;

        /// <summary>
        /// Must also be reached alongside the episode count; default 100 rejections.
        /// </summary>
        [DisplayName("Quarantine rejected logins")]
        [Description("Enforced login rejections required as well as repeated episodes; range 10-100000. Default 100.")]
        public int IpQuarantineRejectedLogins { get; set; } = 100;

        /// <summary>
        /// Default 1800 seconds, a 30-minute window for counting episodes and rejections.
        /// </summary>
        [DisplayName("Quarantine observation window (seconds)")]
        [Description("Range 300-86400. Default 1800 (30 minutes).")]
        public int IpQuarantineWindowSeconds { get; set; } = 1800;

        /// <summary>
        /// Default 1800 seconds; retries do not move this deadline.
        /// </summary>
        [DisplayName("IP quarantine duration (seconds)")]
        [Description("Fixed recovery deadline, not extended by retries; range 60-86400. Default 1800 (30 minutes).")]
        public int IpQuarantineDurationSeconds { get; set; } = 1800;

        /// <summary>
        /// A plain auto-property, so a replacement object keeps its own default interval and
        /// exclusion URL.
        /// </summary>
        [DisplayName("Feed 1")]
        public ManagedIpFeedSettings IpFeed1 { get; set; } = new ManagedIpFeedSettings { Name = "Tor exits", Url = "https://check.torproject.org/torbulkexitlist", Mode = ManagedIpFeedMode.Observe };
        /// <summary>
        /// Builds its URL from the feed prefix; it has no DefaultExclusionUrl, so no
        /// private-network default applies and the interval falls back to 60.
        /// </summary>
        [DisplayName("Feed 2")]
        public ManagedIpFeedSettings IpFeed2 { get; set; } = new ManagedIpFeedSettings { Name = "Tor relays", Url = DxSpiderFeeds + "badip.torrelay", Mode = ManagedIpFeedMode.Observe };
        [DisplayName("Feed 3")]
        public ManagedIpFeedSettings IpFeed3
        {
            // Returns the stored object itself, so edits through the grid change it in place
            // without going through the setter.
            get { return ipFeed3; }
            // A replacement feed is given a 15-minute default interval and the global exclusion
            // URL before it is stored, so its private-network exclusions still apply when its URL
            // matches.
            set { if (value != null) { value.DefaultRefreshIntervalMinutes = 15; value.DefaultExclusionUrl = DxSpiderGlobal; } ipFeed3 = value; }
        }
        /// <summary>
        /// Assigning null stores null and skips the defaults, since the null check guards only the
        /// default assignments.
        /// </summary>
        [DisplayName("Feed 4")]
        public ManagedIpFeedSettings IpFeed4
        {
            // The order of property assignments does not matter, because the interval and
            // exclusions are resolved on each read.
            get { return ipFeed4; }
            // Same as Feed 3, using the curated URL as the exclusion default.
            set { if (value != null) { value.DefaultRefreshIntervalMinutes = 15; value.DefaultExclusionUrl = DxSpiderCurated; } ipFeed4 = value; }
        }
        /// <summary>
        /// Fields are set directly at creation, so the defaults that the Feed 3 setter applies are
        /// repeated in the initializer.
        /// </summary>
        private ManagedIpFeedSettings ipFeed3 = new ManagedIpFeedSettings { Name = "DXSpider global", Url = DxSpiderGlobal, Mode = ManagedIpFeedMode.Enforce, DefaultRefreshIntervalMinutes = 15, DefaultExclusionUrl = DxSpiderGlobal };
        /// <summary>
        /// Repeats the Feed 4 setter defaults for the same reason.
        /// </summary>
        private ManagedIpFeedSettings ipFeed4 = new ManagedIpFeedSettings { Name = "DXSpider curated", Url = DxSpiderCurated, Mode = ManagedIpFeedMode.Enforce, DefaultRefreshIntervalMinutes = 15, DefaultExclusionUrl = DxSpiderCurated };
        /// <summary>
        /// A blank slot: empty URL and name, so it is inactive and shows as "Unassigned".
        /// </summary>
        [DisplayName("Feed 5")]
        public ManagedIpFeedSettings IpFeed5 { get; set; } = new ManagedIpFeedSettings();
        /// <summary>
        /// Same blank starting state as Feed 5, with the 60-minute default interval.
        /// </summary>
        [DisplayName("Feed 6")]
        public ManagedIpFeedSettings IpFeed6 { get; set; } = new ManagedIpFeedSettings();

        /// <summary>
        /// Defaults to Observe; the limits below apply to spot submissions.
        /// </summary>
        [DisplayName("Spot protection mode")]
        [Description("Observe logs excessive spot submissions; Enforce temporarily suppresses them before storage and forwarding. Skimmer and DXTEST traffic are excluded. Remote callsigns and reported IPs are advisory, not authenticated identities.")]
        public SecurityMode SpotMode { get; set; } = SecurityMode.Observe;

        /// <summary>
        /// Default 30 spots per spotter callsign in a 30-second window.
        /// </summary>
        [DisplayName("Spots per spotter callsign")]
        [Description("Maximum distinct spots per origin node and base spotter callsign in the window. Local submissions use the connected user callsign. Numeric SSIDs share the base callsign; remote limits combine that callsign with the originating node, not the connected peer. Range 1–10000.")]
        public int SpotLimit { get; set; } = 30;

        /// <summary>
        /// Default 90 per public IP, three times the per-callsign limit.
        /// </summary>
        [DisplayName("Spots per public IP")]
        [Description("Maximum distinct spots per public reported IP in the window. Shared IPs use a higher limit. Range 1–10000.")]
        public int IpSpotLimit { get; set; } = 90;

        /// <summary>
        /// Shared by the spotter and IP spot limits.
        /// </summary>
        [DisplayName("Spot window (seconds)")]
        [Description("Spot counting window in seconds, range 1–300.")]
        public int SpotWindowSeconds { get; set; } = 30;

        /// <summary>
        /// Default 60 seconds of suppression once a spot limit is exceeded.
        /// </summary>
        [DisplayName("Spot cooldown (seconds)")]
        [Description("Temporary spot suppression duration in seconds, range 1–600. Dropped submissions do not extend it.")]
        public int SpotCooldownSeconds { get; set; } = 60;

        /// <summary>
        /// Defaults to Observe; it counts by DX station, separately from the spotter and IP limits.
        /// </summary>
        [DisplayName("Spotted-station protection mode")]
        [Description("Observe reports repeated spots for the same DX station across different spotter callsigns; Enforce temporarily suppresses excess spots. Independent of spotter and IP submission limits. Popular stations can produce legitimate bursts; tune in Observe first.")]
        public SecurityMode StationMode { get; set; } = SecurityMode.Observe;

        /// <summary>
        /// Default 60 spots per DX station within StationWindowSeconds.
        /// </summary>
        [DisplayName("Spots per DX station")]
        [Description("Maximum distinct spots for one DX station across all spotter callsigns in the station window. Range 1–10000.")]
        public int StationSpotLimit { get; set; } = 60;

        /// <summary>
        /// Default 30 seconds; the station windows allow up to 1200, unlike the 300-second spot
        /// window.
        /// </summary>
        [DisplayName("Station window (seconds)")]
        [Description("DX station counting window, range 1–1200 seconds.")]
        public int StationWindowSeconds { get; set; } = 30;

        /// <summary>
        /// Example as described: spots at 14025.4 and 14024.6 kHz both round to 14025 kHz and share
        /// one count.
        /// </summary>
        [DisplayName("Repeated station/frequency limit")]
        [Description("Maximum distinct spots for one DX station on a frequency rounded to the nearest 1 kHz, across all spotter callsigns. Range 1–10000.")]
        public int StationFrequencyLimit { get; set; } = 12;

        /// <summary>
        /// Default 65 seconds for the station and frequency pair.
        /// </summary>
        [DisplayName("Station/frequency window (seconds)")]
        [Description("Station and rounded-frequency counting window, range 1–1200 seconds.")]
        public int StationFrequencyWindowSeconds { get; set; } = 65;

        /// <summary>
        /// Example as described: "CQ, up 5!" and "cq up 5" normalize to the same comment and count
        /// together.
        /// </summary>
        [DisplayName("Repeated station/comment limit")]
        [Description("Maximum distinct spots for one DX station with the same normalized comment across all spotter callsigns. Comment punctuation, spaces and case are ignored. Range 1–10000.")]
        public int StationCommentLimit { get; set; } = 12;

        /// <summary>
        /// Default 305 seconds, the longest of the station windows.
        /// </summary>
        [DisplayName("Station/comment window (seconds)")]
        [Description("Station and comment counting window, range 1–1200 seconds.")]
        public int StationCommentWindowSeconds { get; set; } = 305;

        /// <summary>
        /// Default 60 seconds, shared by the station, frequency and comment limits.
        /// </summary>
        [DisplayName("Station cooldown (seconds)")]
        [Description("Temporary station suppression duration, range 1–600 seconds. Rejected retries do not extend it.")]
        public int StationCooldownSeconds { get; set; } = 60;

        /// <summary>
        /// Defaults to Observe; incomplete topology never leads to rejection in either mode.
        /// </summary>
        [DisplayName("Sender verification mode")]
        [Description("Observe warns when a remote spotter is absent from the claimed origin's complete PC92 configuration; Enforce suppresses that spot. Missing, partial or expired topology is inconclusive and never causes rejection. This is a consistency check, not authentication.")]
        public SecurityMode SenderMode { get; set; } = SecurityMode.Observe;

        /// <summary>
        /// Gives the collapsed settings object a one-line summary in the grid in place of the type
        /// name.
        /// </summary>
        public override string ToString() => "Recommended defaults suit normal operation; expand a group only to review or tune a specific issue";
    }
}

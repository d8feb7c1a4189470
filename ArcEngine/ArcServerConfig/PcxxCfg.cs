/*
 * Holds the cluster protocol settings edited in the property grid, four flags and three free-text
 * fields, each given a default in the constructor.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Cluster protocol settings: PCxx node/user synchronisation, PC9x topology and the legacy
    /// identity code offered to older peers.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class PcxxCfg
    {
        [DisplayName("Enable node/user protocol")]
        [Description("Exchange node and user tables (PC16/PC17/PC19/PC21 and their PC9x forms) with peer nodes. PC9x is sent only while this is enabled.")]
        public bool EnableNodeUserProtocol { get; set; }

        [DisplayName("Log outbound node/user frames")]
        [Description("Write outbound node/user protocol frames to the application log.")]
        public bool LogOutboundNodeUser { get; set; }

        /// <summary>
        /// Nothing in this class ties this flag to EnableNodeUserProtocol; either can be set true
        /// or false on its own.
        /// </summary>
        [DisplayName("Enable PC9x")]
        [Description("Originate PC9x topology and talk frames. Requires the node/user protocol.")]
        public bool EnablePc9x { get; set; }

        [DisplayName("Prefer PC9x for ARC6 peers")]
        [Description("Use PC9x rather than the older node/user frames on ARC6 peer links when both sides support it.")]
        public bool PreferPc9xForArc6 { get; set; }

        /// <summary>
        /// Kept as raw text with no format check here, so a hostname, an address or anything else
        /// is stored as typed.
        /// </summary>
        [DisplayName("PC9x public IPv4 address")]
        [Description("Public IPv4 address or hostname this node announces in PC92 records. Blank discovers the address automatically.")]
        public string Pc9xPublicIpv4Address { get; set; }

        /// <summary>
        /// This and the next property each hold one unsplit string; the separator rules in their
        /// descriptions apply wherever the text is read.
        /// </summary>
        [DisplayName("PC9x sysop recipients")]
        [Description("Local callsigns that receive PC93 messages addressed to SYSOP. Separate with spaces, commas or semicolons.")]
        public string Pc9xSysopRecipients { get; set; }

        [DisplayName("Legacy 5499 identity peers")]
        [Description("Peer callsigns offered the legacy 5499 PCxx identity instead of the current one. An entry without SSID also matches that call's SSIDs. Separate with spaces, commas or semicolons. A change applies to each peer session when it next connects.")]
        public string Legacy5499IdentityPeers { get; set; }

        /// <summary>
        /// The three protocol flags start enabled and frame logging starts disabled; the text
        /// settings start empty, which their descriptions treat as automatic address discovery and
        /// no listed recipients or peers.
        /// </summary>
        public PcxxCfg()
        {
            EnableNodeUserProtocol = true;
            LogOutboundNodeUser = false;
            EnablePc9x = true;
            PreferPc9xForArc6 = true;
            Pc9xPublicIpv4Address = string.Empty;
            Pc9xSysopRecipients = string.Empty;
            Legacy5499IdentityPeers = string.Empty;
        }

        public override string ToString()
        {
            return "PCXX and PC9X protocol settings";
        }
    }
}

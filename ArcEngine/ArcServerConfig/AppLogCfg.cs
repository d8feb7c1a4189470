using System.ComponentModel;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Diagnostic logging switches. Each name is also an ArCluster method taking one bool, which
    /// the logging options window calls by reflection before saving this section.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class AppLogCfg
    {
        #region Application log
        /// <summary>
        /// The property name is also the name of the ArCluster method that the options window calls
        /// by reflection. Renaming a switch without renaming that method breaks the call.
        /// </summary>
        [DisplayName("Telnet Spot Feed spot details")]
        [Description("Write an INFO line for each accepted spot from an outgoing Telnet Spot Feed. Rejected spots are always logged; RBN feeds use their own settings.")]
        public bool LogTelnetSpotFeedDetails { get; set; }

        [DisplayName("DX duplicates")]
        [Description("Log DX duplicate rejections at WARN level.")]
        public bool LogDxDupes { get; set; }

        [DisplayName("Announcement / WX duplicates")]
        [Description("Log announcement and WX duplicate rejections at WARN level.")]
        public bool LogAnnWxDupes { get; set; }

        [DisplayName("WWV duplicates")]
        [Description("Log WWV duplicate rejections at WARN level.")]
        public bool LogWwvDupes { get; set; }

        [DisplayName("WCY duplicates")]
        [Description("Log WCY duplicate rejections at WARN level.")]
        public bool LogWcyDupes { get; set; }
        #endregion

        #region Peer traffic
        [DisplayName("ARC6 peers")]
        [Description("Capture ARC6 peer traffic.")]
        public bool LogArc6NodeTraffic { get; set; }

        [DisplayName("PCXX / PC9X peers")]
        [Description("Capture PCXX and PC9X frames on peer connections.")]
        public bool LogPcxxTraffic { get; set; }

        [DisplayName("ARC6 clients")]
        [Description("Capture ARC6 client traffic.")]
        public bool LogArc6ClientTraffic { get; set; }

        [DisplayName("AGW/BPQ")]
        [Description("Capture AGW/BPQ traffic.")]
        public bool LogAgwBpqTraffic { get; set; }
        #endregion

        #region Stream traffic
        [DisplayName("Telnet RX (users)")]
        [Description("Capture Telnet traffic received from connected users; excludes RBN feeds.")]
        public bool LogTelnetInboundTraffic { get; set; }

        [DisplayName("Telnet TX (users)")]
        [Description("Capture ordinary Telnet traffic sent to users. Excludes RBN feeds and streamed skimmer spots.")]
        public bool LogTelnetOutboundTraffic { get; set; }

        /// <summary>
        /// Per-spot lines for this feed are governed by this switch, not by
        /// LogTelnetSpotFeedDetails, which leaves RBN feeds to their own settings.
        /// </summary>
        [DisplayName("CW/RTTY RBN feed")]
        [Description("Capture port 7000 feed I/O and its per-spot application lines.")]
        public bool LogRbnCwRttyTraffic { get; set; }

        [DisplayName("FT Modes RBN feed")]
        [Description("Capture the FT Modes feed (port 7001 or 7002) I/O and its per-spot application lines.")]
        public bool LogRbnFtTraffic { get; set; }
        #endregion

        /// <summary>
        /// Every switch starts off, so a new configuration writes no diagnostic detail.
        /// </summary>
        public override string ToString()
        {
            // ExpandableObjectConverter shows this text as the collapsed value of the section in
            // the property grid.
            return "Diagnostic logging options";
        }
    }
}

using System;

namespace ArcShared.ArcCfg
{
    /// <summary>
    /// One user's settings. The user cache stores it as XML (XmlSerializer) in the Configuration
    /// column of the User table, one row per callsign, so every group is a public class with a
    /// parameterless constructor and public read/write properties. A new instance holds the
    /// factory defaults; groups missing from a stored profile keep them.
    /// </summary>
    public class ArcUserCfg
    {
        public string Call { get; set; } = string.Empty;

        /// <summary>
        /// UTC time the user was last logged out (BYE, or a disconnect by the node).
        /// </summary>
        public DateTime LogoutDateTime { get; set; }

        public DxCfg Dx { get; set; } = new DxCfg();
        public AnnCfg Ann { get; set; } = new AnnCfg();
        public WxCfg Wx { get; set; } = new WxCfg();
        public WwvCfg Wwv { get; set; } = new WwvCfg();
        public WcyCfg Wcy { get; set; } = new WcyCfg();
        public TalkCfg Talk { get; set; } = new TalkCfg();
        public StationCfg Station { get; set; } = new StationCfg();
    }
}

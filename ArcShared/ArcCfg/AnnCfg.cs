namespace ArcShared.ArcCfg
{
    /// <summary>
    /// A user's announcement settings (SET/ANNOUNCE/...). Defaults as SET/ANNOUNCE/DEFAULT sets
    /// them: no filter, mode FILTER, output ON, 20 announcements.
    /// </summary>
    public class AnnCfg
    {
        public string Filter { get; set; } = string.Empty;
        public ModeType Mode { get; set; } = ModeType.Filter;
        public OutputType Output { get; set; } = OutputType.On;
        public int NmbrSpots { get; set; } = 20;

        /// <summary>
        /// Long announcements are broken into lines of at most 75 characters.
        /// </summary>
        public bool Wrap { get; set; }

        /// <summary>
        /// Chat groups the user joined, stored as ",NAME,NAME,"; empty when none.
        /// </summary>
        public string ChatRooms { get; set; } = string.Empty;
    }
}

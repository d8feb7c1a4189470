namespace ArcShared.ArcCfg
{
    /// <summary>
    /// A user's WX settings (SET/WX/...). A new user starts in mode FILTER so the listener's
    /// default WX filter, which the user cache puts in Filter at first login, takes effect; output
    /// ON, 10 reports. SET/WX/DEFAULT clears the filter and sets mode OPEN.
    /// </summary>
    public class WxCfg
    {
        public string Filter { get; set; } = string.Empty;
        public ModeType Mode { get; set; } = ModeType.Filter;
        public OutputType Output { get; set; } = OutputType.On;
        public int NmbrSpots { get; set; } = 10;
    }
}

namespace ArcShared.ArcCfg
{
    /// <summary>
    /// A user's WCY settings (SET/WCY/...). SET/WCY/DEFAULT replaces them with a new instance:
    /// output ON, 10 reports.
    /// </summary>
    public class WcyCfg
    {
        public OutputType Output { get; set; } = OutputType.On;
        public int NmbrSpots { get; set; } = 10;
    }
}

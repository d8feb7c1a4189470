namespace ArcShared.ArcCfg
{
    /// <summary>
    /// A user's WWV settings (SET/WWV/...). Defaults as SET/WWV/DEFAULT sets them: output ON,
    /// 10 reports.
    /// </summary>
    public class WwvCfg
    {
        public OutputType Output { get; set; } = OutputType.On;
        public int NmbrSpots { get; set; } = 10;
    }
}

namespace ArcShared.ArcCfg
{
    /// <summary>
    /// A user's TALK settings (SET/TALK/...). Defaults as SET/TALK/DEFAULT sets them: incoming
    /// private messages shown (output ON), 10 messages.
    /// </summary>
    public class TalkCfg
    {
        public OutputType Output { get; set; } = OutputType.On;
        public int NmbrSpots { get; set; } = 10;
    }
}

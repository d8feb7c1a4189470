namespace ArcShared.ArcCfg
{
    /// <summary>
    /// SET/STATION/NEEDS lists used by DX mode Needs: the countries a user still needs on each
    /// mode, stored wrapped in commas (",JY,VP8/H,") so every entry is matched as ",ENTRY,".
    /// Empty means nothing is needed.
    /// </summary>
    public class NeedsCfg
    {
        public string Cw { get; set; } = string.Empty;
        public string Ssb { get; set; } = string.Empty;
        public string Rtty { get; set; } = string.Empty;
    }
}

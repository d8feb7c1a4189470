namespace ArcShared.ArcCfg
{
    /// <summary>
    /// SET/ANNOUNCE/MODE and SET/WX/MODE choices. Open shows everything; Filter shows what passes
    /// the user's filter; Debug shows everything marked "+" when it passes the filter and "-"
    /// when it fails.
    /// </summary>
    public enum ModeType
    {
        Open = 0,
        Filter = 1,
        Debug = 2
    }
}

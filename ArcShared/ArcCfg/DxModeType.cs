namespace ArcShared.ArcCfg
{
    /// <summary>
    /// SET/DX/MODE choices. Open shows every spot; Filter shows the spots that pass the user's DX
    /// filter; Needs shows the spots whose country is in the user's needs list for the spot's
    /// mode; Debug shows every spot marked "+" when it passes the filter and "-" when it fails.
    /// </summary>
    public enum DxModeType
    {
        Open = 0,
        Filter = 1,
        Needs = 2,
        Debug = 3
    }
}

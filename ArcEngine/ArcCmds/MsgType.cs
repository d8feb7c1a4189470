namespace ArcEngine.ArcCmds;

/// <summary>
/// Msg types derived from PC commands
/// </summary>
public enum MsgType
{
    /// <summary>
    /// General Chat
    /// </summary>
    General,

    /// <summary>
    /// Dx Spot
    /// </summary>
    Dx,

    /// <summary>
    /// DxLocal Spot
    /// </summary>
    DxLocal,

    /// <summary>
    /// Announce
    /// </summary>
    Ann,

    /// <summary>
    /// Weather
    /// </summary>
    Wx,

    /// <summary>
    /// WWV
    /// </summary>
    Wwv,

    /// <summary>
    /// WCY
    /// </summary>
    Wcy
}

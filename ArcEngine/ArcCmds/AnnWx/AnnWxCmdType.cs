namespace ArcEngine.ArcCmds.AnnWx;

/// <summary>
/// all ann and wx request commands come through here
/// </summary>
public enum AnnWxCmdType
{
    /// <summary>
    /// Annouce local
    /// </summary>
    AnnLocal,

    /// <summary>
    /// Annouce full
    /// </summary>
    AnnFull,

    /// <summary>
    /// Weather local
    /// </summary>
    WxLocal,

    /// <summary>
    /// Weather full
    /// </summary>
    WxFull,

    /// <summary>
    /// Chat
    /// </summary>
    ChatRoom,

    /// <summary>
    /// Illegal chat
    /// </summary>
    IllegalChat
}

/*
 * Feed kinds: none, CW and RTTY, or FT modes.
 */
namespace ArcEngine.ArcServerConfig.Io;

public enum RbnFeedKind
{
    None,
    CwRtty,
    FtModes
}

namespace ArcEngine.ArcCmds.Node.Pc;

/// <summary>
/// Initial is the zero value, so an unset mode starts there.
/// </summary>
enum Pc9xMode
{
    Initial,
    Negotiating,
    Legacy,
    Pc9x,
    Closed
}

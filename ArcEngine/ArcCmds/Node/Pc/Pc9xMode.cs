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
    Closed,
    /// <summary>PC9x is offered on the link, but the peer has not yet shown that it speaks it.</summary>
    Pending
}

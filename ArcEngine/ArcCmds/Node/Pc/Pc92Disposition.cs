/*
 * Nine named outcomes: Accepted, or one reason for not accepting.
 */
namespace ArcEngine.ArcCmds.Node.Pc;

enum Pc92Disposition
{
    Accepted,
    Duplicate,
    Stale,
    Session,
    Loop,
    Ownership,
    Capacity,
    UnknownDelete,
    ClockSkew
}

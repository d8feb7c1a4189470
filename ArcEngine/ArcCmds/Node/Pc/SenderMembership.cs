/*
 * Three states: membership unknown, present, or missing.
 */
namespace ArcEngine.ArcCmds.Node.Pc;

enum SenderMembership
{
    Unknown,
    Present,
    Missing
}

/*
 * Carries three counters, UsWritten, VeWritten and Rejected, which only code in the same assembly
 * can set.
 */
using ArcShared;

namespace ArcEngine.Callbook
{
    public sealed class Arc4ExportResult
    {
        public int UsWritten { get; internal set; }
        public int VeWritten { get; internal set; }
        public int Rejected { get; internal set; }
    }
}

using System;
using System.Globalization;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// Issues PC92/PC93 ids: seconds since midnight UTC, with a two-digit fraction added when more
    /// than one id falls in the same second, so every id of this node is larger than the one
    /// before. Peers refuse an id that is not newer than the last one they accepted.
    /// </summary>
    internal sealed class Pc92IdGenerator
    {
        /// <summary>How far issued ids may run ahead of the clock before a burst is refused.</summary>
        private const decimal MaxLead = 60m;
        private const decimal Step = 0.01m;
        private readonly object gate = new object();
        private DateTime day;
        private decimal last = -1m;

        /// <summary>
        /// False when the ids of the current day are used up or a burst ran too far ahead of the
        /// clock; the caller counts that against capacity.
        /// </summary>
        internal bool TryNext(DateTime utcNow, out string id)
        {
            lock (gate)
            {
                id = null;
                if (utcNow.Date != day)
                {
                    day = utcNow.Date;
                    last = -1m;
                }
                decimal seconds = Math.Floor((decimal)(utcNow - utcNow.Date).TotalSeconds);
                decimal next = seconds > last ? seconds : last + Step;
                if (next >= 86400m || next - seconds > MaxLead)
                {
                    return false;
                }
                last = next;
                id = next.ToString("0.##", CultureInfo.InvariantCulture);
                return true;
            }
        }
    }
}

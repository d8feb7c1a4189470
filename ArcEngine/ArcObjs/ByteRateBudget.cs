using System;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// Token bucket: refills at RatePerSecond up to Burst and starts full. Times are monotonic
    /// seconds supplied by the caller, so wall-clock changes neither refill nor drain it.
    /// </summary>
    internal sealed class ByteRateBudget
    {
        private readonly object gate = new object();
        private readonly double ratePerSecond;
        private readonly double burst;
        private double available;
        private double last = double.NaN;

        internal ByteRateBudget(double ratePerSecond, double burst)
        {
            this.ratePerSecond = ratePerSecond;
            this.burst = burst;
            available = burst;
        }

        /// <summary>
        /// Takes amount from the budget when enough is available. A refused request takes
        /// nothing, so a flood that is dropped does not push the recovery further out.
        /// </summary>
        internal bool TryConsume(double amount, double now)
        {
            lock (gate)
            {
                if (!double.IsNaN(last) && now > last)
                {
                    available = Math.Min(burst, available + (now - last) * ratePerSecond);
                }
                // A clock that goes backwards keeps the last time, so it never adds budget.
                if (double.IsNaN(last) || now > last)
                {
                    last = now;
                }
                if (amount > available)
                {
                    return false;
                }
                available -= amount;
                return true;
            }
        }
    }
}

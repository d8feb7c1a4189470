/*
 * Builds sequence strings from the UTC second of the day, rounded to the nearest second; repeat
 * calls within one second add a counter: 3600, 3600.01, 3600.02, then 3601 resets it.
 */
using System;

namespace ArcEngine.ArcObjs {
    /// <summary>PCxx sequence numbers from UTC seconds since midnight.</summary>
    internal sealed class TimerPcxx {
        int lastSecond;
        int subSecond;

        internal string GetSeqNumber() {
            return SecondsSinceMidnight();
        }

        string SecondsSinceMidnight() {
            int seconds = Convert.ToInt32(DateTime.UtcNow.TimeOfDay.TotalSeconds);
            if (lastSecond == seconds) {
                subSecond++;
                return seconds.ToString() + "." + subSecond.ToString("00");
            }
            lastSecond = seconds;
            subSecond = 0;
            return seconds.ToString();
        }
    }
}

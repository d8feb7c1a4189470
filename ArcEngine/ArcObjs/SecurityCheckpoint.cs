using System;
using System.IO;
using System.Runtime.Serialization;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// Learned security state as SecurityStatePersistence stores it: unexpired quarantines,
    /// cooldowns and manual holds. Times are UTC ticks made by SecurityCheckpointTime, so a
    /// restart maps them back onto the new monotonic clock with their original deadlines.
    /// </summary>
    [DataContract]
    internal sealed class SecurityCheckpoint
    {
        internal const int CurrentVersion = 1;

        [DataMember(Order = 0)]
        internal int Version { get; set; }

        [DataMember(Order = 1)]
        internal string Instance { get; set; }

        [DataMember(Order = 2)]
        internal long Captured { get; set; }

        [DataMember(Order = 3)]
        internal SecurityIpState[] Quarantines { get; set; }

        [DataMember(Order = 4)]
        internal SecurityCooldownState[] Cooldowns { get; set; }

        [DataMember(Order = 5)]
        internal ManualUserHold[] Holds { get; set; }
    }

    /// <summary>One quarantine-tracked public IP (see TimedIpQuarantine).</summary>
    [DataContract]
    internal sealed class SecurityIpState
    {
        [DataMember(Order = 0)]
        internal string Address { get; set; }

        [DataMember(Order = 1)]
        internal long Last { get; set; }

        [DataMember(Order = 2)]
        internal long Until { get; set; }

        [DataMember(Order = 3)]
        internal long LastEpisode { get; set; }

        [DataMember(Order = 4)]
        internal long Denied { get; set; }

        [DataMember(Order = 5)]
        internal SecurityEpisodeState[] Episodes { get; set; }
    }

    /// <summary>One login cooldown episode of a quarantine-tracked IP.</summary>
    [DataContract]
    internal sealed class SecurityEpisodeState
    {
        [DataMember(Order = 0)]
        internal long Start { get; set; }

        [DataMember(Order = 1)]
        internal int Rejections { get; set; }
    }

    /// <summary>One active login, spot or station cooldown.</summary>
    [DataContract]
    internal sealed class SecurityCooldownState
    {
        [DataMember(Order = 0)]
        internal string Identity { get; set; }

        [DataMember(Order = 1)]
        internal string Kind { get; set; }

        [DataMember(Order = 2)]
        internal string TargetKind { get; set; }

        [DataMember(Order = 3)]
        internal string Target { get; set; }

        [DataMember(Order = 4)]
        internal string Reason { get; set; }

        [DataMember(Order = 5)]
        internal long Start { get; set; }

        [DataMember(Order = 6)]
        internal long Until { get; set; }

        [DataMember(Order = 7)]
        internal long Proposed { get; set; }

        [DataMember(Order = 8)]
        internal long Cap { get; set; }
    }

    /// <summary>
    /// Converts between monotonic seconds (Stopwatch based, as every admission check uses) and
    /// UTC ticks for the checkpoint. Zero stands for "none" (an infinite or unset time).
    /// </summary>
    internal static class SecurityCheckpointTime
    {
        internal static long Save(double value, double now, DateTime utc)
        {
            if (double.IsInfinity(value) || double.IsNaN(value))
            {
                return 0;
            }
            return utc.Ticks + (long)Math.Round((value - now) * TimeSpan.TicksPerSecond);
        }

        internal static double Load(long value, double now, DateTime utc)
        {
            return now + (value - utc.Ticks) / (double)TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// A stored time must lie within maxPastSeconds before and maxFutureSeconds after the
        /// capture time; zero ("none") always passes. Anything else marks the checkpoint invalid.
        /// </summary>
        internal static void Validate(long value, long captured, long maxPastSeconds, long maxFutureSeconds)
        {
            if (value == 0)
            {
                return;
            }
            if (value < captured - maxPastSeconds * TimeSpan.TicksPerSecond
                || value > captured + maxFutureSeconds * TimeSpan.TicksPerSecond)
            {
                throw new InvalidDataException("Security checkpoint time is out of range.");
            }
        }
    }
}

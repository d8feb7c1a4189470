using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// DX spot history: database age and row limits, the memory cache span and the frequency
    /// window used for duplicate checks.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DxCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Age limit in days for records retained after database maintenance. Older records are removed during maintenance; this is separate from the memory cache duration.")]
        [DisplayName("History Retention (Days)")]
        public Int32 DbDaysToKeep { get; set; }

        [Description("Maximum number of DX spots kept in the database. The oldest spots beyond this count are removed during maintenance. Must be at least 1.")]
        [DisplayName("History Maximum (Spots)")]
        public Int32 DbMaxSpots { get; set; }

        [Description("Duration in minutes for recent records held in memory for quick access. Expiration from memory does not delete database history; database retention is configured separately.")]
        [DisplayName("Memory Retention (Minutes)")]
        public Int32 CacheMinutes { get; set; }

        [Description("Frequency tolerance in kHz for duplicate checks. A spot of the same station strictly within plus or minus this range of an earlier spot counts as a duplicate.")]
        [DisplayName("Duplicate Frequency Range (kHz)")]
        public double DupeFrequencyRange { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public DxCacheCfg()
        {
            // Memory keeps minutes, the database keeps days and is also capped by row count.
            DbDaysToKeep = 30;
            DbMaxSpots = 1000000;
            CacheMinutes = 60;
            DupeFrequencyRange = 0.5;
        }
        public override string ToString()
        {
            return "DX spot history and retention";
        }

    }
}

using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// Database days and memory minutes are separate limits in different units.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class AnnCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Age limit in days for records retained after database maintenance. Older records are removed during maintenance; this is separate from the memory cache duration.")]
        [DisplayName("History Retention (Days)")]
        public Int32 DbDaysToKeep { get; set; }

        /// <summary>
        /// No range check is made here, so any integer that is loaded or entered is kept as is.
        /// </summary>
        [Description("Duration in minutes for recent records held in memory for quick access. Expiration from memory does not delete database history; database retention is configured separately.")]
        [DisplayName("Memory Retention (Minutes)")]
        public Int32 CacheMinutes { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public AnnCacheCfg()
        {
            // These are equal numbers in different units. Thirty days is 43,200 minutes, so the
            // memory cache holds only a small recent part of what the database keeps.
            DbDaysToKeep = 30;
            CacheMinutes = 30;
        }
        public override string ToString()
        {
            return "Announcement history and retention";
        }

    }
}

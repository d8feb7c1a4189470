/*
 * Retention settings for the database log: days that records stay in the database and minutes that
 * recent ones stay in memory. The constructor presets both to 30, and the grid shows them as one
 * expandable node.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class LogCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Age limit in days for records retained after database maintenance. Older records are removed during maintenance; this is separate from the memory cache duration.")]
        [DisplayName("History Retention (Days)")]
        public Int32 DbDaysToKeep { get; set; }

        [Description("Duration in minutes for recent records held in memory for quick access. Expiration from memory does not delete database history; database retention is configured separately.")]
        [DisplayName("Memory Retention (Minutes)")]
        public Int32 CacheMinutes { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public LogCacheCfg()
        {
            // The two limits are independent and use different units. The equal defaults of 30
            // therefore mean a month of database history but only half an hour in memory.
            DbDaysToKeep = 30;
            CacheMinutes = 30;
        }
        public override string ToString()
        {
            return "Database log history and retention";
        }	

    }
}

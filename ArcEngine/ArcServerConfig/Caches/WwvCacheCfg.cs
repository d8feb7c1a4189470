/*
 * WWV history settings: a database retention limit and a memory retention period, both in days.
 * The constructor defaults them to 90 and 30, and the grid shows them as an expandable node.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class WwvCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Age limit in days for records retained after database maintenance. Older records are removed during maintenance; this is separate from the memory cache duration.")]
        [DisplayName("History Retention (Days)")]
        public Int32 DbDaysToKeep { get; set; }

        /// <summary>
        /// This period is counted in days, not minutes as in the log, talk and weather sections.
        /// The default of 30 therefore keeps a month of reports in memory.
        /// </summary>
        [Description("Duration in days for recent reports held in memory for quick access. Expiration from memory does not delete database history; database retention is configured separately.")]
        [DisplayName("Memory Retention (Days)")]
        public Int32 CacheDays { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public WwvCacheCfg()
        {
            DbDaysToKeep = 90;
            CacheDays = 30;
        }
        public override string ToString()
        {
            return "WWV history and retention";
        }	

    }
}

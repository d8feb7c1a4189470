/*
 * Mail history settings: a database compaction switch and a retention limit counted in months. The
 * constructor presets them to on and one month, and the grid displays them together as an
 * expandable node.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class MailCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Legacy per-section compaction preference, currently unused. Database maintenance verifies and compacts the databases independently of this value; history retention is configured separately.")]
        [DisplayName("Automatic Database Compaction")]
        public bool AutoDbCompact { get; set; }

        /// <summary>
        /// This limit is counted in whole months, unlike the day and year limits of the other
        /// history sections. Being an Int32, it accepts zero or negative values without a check.
        /// </summary>
        [Description("Legacy mail retention limit in months. Scheduled mail purging is currently inactive, so this value does not remove old messages.")]
        [DisplayName("History Retention (Months)")]
        public Int32 DbMonths { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public MailCacheCfg() 
        {
            AutoDbCompact = true;
            DbMonths = 1;
        }
        public override string ToString()
        {
            return "Mail history and retention";
        }	

    }
}

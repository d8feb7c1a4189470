/*
 * WCY history settings with a single database retention limit in days. The constructor defaults it
 * to 90, and the grid presents it as one expandable node.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class WcyCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Age limit in days for records retained after database maintenance. Older records are removed during maintenance; this is separate from the memory cache duration.")]
        [DisplayName("History Retention (Days)")]
        public Int32 DbDaysToKeep { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public WcyCacheCfg()
        {
            // There is no memory duration here, and the default is 90 days, not the 30 used by the
            // log, talk and weather sections.
            DbDaysToKeep = 90;
        }
        public override string ToString()
        {
            return "WCY history and retention";
        }	

    }
}

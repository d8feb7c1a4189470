/*
 * Node history settings: a database compaction switch and a retention limit in years. The
 * constructor defaults them to on and three years, and the grid shows them as a single expandable
 * entry.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class NodeCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Legacy per-section compaction preference, currently unused. Database maintenance verifies and compacts the databases independently of this value; history retention is configured separately.")]
        [DisplayName("Automatic Database Compaction")]
        public bool AutoDbCompact { get; set; }

        /// <summary>
        /// This limit is year-based like UserCacheCfg.DbYears and has the same default of three. No
        /// range check is made on assignment.
        /// </summary>
        [Description("Legacy node history retention limit in years. This value is currently unused by database maintenance.")]
        [DisplayName("History Retention (Years)")]
        public Int32 DbYears { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public NodeCacheCfg()
        {
            AutoDbCompact = true;
            DbYears = 3;
        }
        public override string ToString()
        {
            return "Node history and retention";
        }	

    }
}

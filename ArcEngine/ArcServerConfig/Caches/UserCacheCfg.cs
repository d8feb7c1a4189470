/*
 * Saved user history settings, holding one retention limit in years that the constructor sets to
 * three. In a property grid the class shows up as an expandable node labelled by ToString.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class UserCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Age limit in years for records retained after database maintenance. Older records are removed during maintenance.")]
        [DisplayName("History Retention (Years)")]
        public Int32 DbYears { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public UserCacheCfg() 
        {
            // The limit is in whole years, and nothing bounds the value on assignment.
            DbYears = 3;
        }
        public override string ToString()
        {
            return "Saved user history and retention";
        }	

    }
}

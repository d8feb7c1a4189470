using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// Download sources of the US (FCC) and Canadian callbooks. Whether the weekly refresh runs is
    /// Configuration.AutoFccVeCallsignDB.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class CallbookCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Address of the FCC amateur licence archive (l_amat.zip) used to build the local US callbook.")]
        [DisplayName("FCC Download URL")]
        public string FccUrl { get; set; }

        [Description("Address of the Canadian amateur licence archive (amateur.zip) used to build the local Canadian callbook.")]
        [DisplayName("Canadian Download URL")]
        public string VeUrl { get; set; }

        [Description("Also build the legacy ARC4 callbook export after each callbook refresh.")]
        [DisplayName("Build ARC4 Callbook")]
        public bool BuildArc4Callbook { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public CallbookCfg()
        {
            // The authoritative sources the replica migration rewrites older addresses to.
            FccUrl = "https://data.fcc.gov/download/pub/uls/complete/l_amat.zip";
            VeUrl = "https://apc-cap.ic.gc.ca/datafiles/amateur.zip";
            BuildArc4Callbook = false;
        }
        public override string ToString()
        {
            return "US and Canadian callbook sources";
        }

    }
}

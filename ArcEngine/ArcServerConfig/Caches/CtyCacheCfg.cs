/*
 * Settings for the country, continent and zone data file: an automatic-download switch, a
 * reload-on-change switch and a source address. The constructor presets them to on, on and a
 * public country file.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// The expandable converter nests the properties under one grid row. AutoReload stays out of
    /// the grid because it is marked not browsable.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class CtyCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS        
        [Description("Download updated reference data during daily maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        /// <summary>
        /// Any string is accepted without a check. The constructor replaces the property's initial
        /// null with the public source.
        /// </summary>
        [Description("Source address used to download this reference data. Automatic downloads require Internet access; existing local data remains available when automatic updates are disabled.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public CtyCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://www.country-files.com/cty/cty_wt_mod.dat";
        }
        public override string ToString()
        {
            return "Country, continent and zone data";
        }	

    }
}

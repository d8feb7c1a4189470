/*
 * Settings for the DX Top 100 reference list: automatic download and reload switches and the
 * source address. The constructor presets them to on, on and a public most-wanted feed.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// This makes the object expand in a property grid, with ToString giving the collapsed label.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class Top100CacheCfg
    {        
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        /// <summary>
        /// Because it is not browsable, the grid never lists this switch; it still defaults to
        /// true.
        /// </summary>
        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        /// <summary>
        /// The address is stored unchecked, so an empty or null value is accepted at this level.
        /// </summary>
        [Description("Club Log Most Wanted JSON API or a legacy ranked country-prefix text list. The first 100 worldwide ranks map through ADIF identifiers in the loaded CTY file; missing mappings retain the previous list. Custom URLs and download opt-outs are preserved.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public Top100CacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://clublog.org/mostwanted.php?api=1";
        }
        public override string ToString()
        {
            return "DX Top 100 reference list";
        }	

    }
}

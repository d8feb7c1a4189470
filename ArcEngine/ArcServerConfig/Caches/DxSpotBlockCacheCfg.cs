/*
 * Controls the DX spot blocking reference list: automatic download, reloading of the in-memory
 * copy after its source file changes, and the download address. The constructor sets these to on,
 * on and a hosted file.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// This lets a property grid expand the object in place, with the ToString label shown on the
    /// collapsed row.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DxSpotBlockCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        /// <summary>
        /// Browsable(false) hides this from the grid; code can still read and set it.
        /// </summary>
        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        /// <summary>
        /// Any string is stored here, null included.
        /// </summary>
        [Description("Source address used to download this reference data. Automatic downloads require Internet access; existing local data remains available when automatic updates are disabled.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public DxSpotBlockCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://cluster-data.example/arc6.6/datasets/DxSpotBlock.dat";
        }
        public override string ToString()
        {
            return "DX spot blocking reference list";
        }	

    }
}

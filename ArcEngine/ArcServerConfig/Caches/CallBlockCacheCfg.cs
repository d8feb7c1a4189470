/*
 * Describes how the callsign blocking reference list is obtained and refreshed: an
 * automatic-download switch, a reload-on-file-change switch and a source address, each preset by
 * the constructor to on, on and a hosted file.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// The expandable converter makes a property grid nest these properties under one row, and that
    /// row is labelled with the text ToString returns.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class CallBlockCacheCfg
    {        
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        /// <summary>
        /// Browsable(false) hides this switch from the grid, but code can still read and set it
        /// like any public property.
        /// </summary>
        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        [Description("Source address used to download this reference data. Automatic downloads require Internet access; existing local data remains available when automatic updates are disabled.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public CallBlockCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://cluster-data.example/arc6.6/datasets/CallBlock.dat";
        }
        public override string ToString()
        {
            return "Callsign blocking reference list";
        }	

    }
}

/*
 * Configures the connection blocking reference list: whether it downloads automatically, whether
 * its in-memory copy reloads when the source file changes, and the address to fetch from. The
 * constructor presets all three.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// A property grid shows this as one collapsible entry whose children are the browsable
    /// properties and whose summary is the ToString text.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class ConnectBlockCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        /// <summary>
        /// The setter accepts any string, including null or an empty value, and makes no address
        /// check.
        /// </summary>
        [Description("Source address used to download this reference data. Automatic downloads require Internet access; existing local data remains available when automatic updates are disabled.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public ConnectBlockCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://cluster-data.example/arc6.6/datasets/ConnectBlock.dat";
        }
        public override string ToString()
        {
            return "Connection blocking reference list";
        }	

    }
}

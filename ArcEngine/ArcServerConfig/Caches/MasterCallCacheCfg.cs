/*
 * Settings for the Super Check Partial callsign list: download and reload switches plus the
 * address the list comes from. The constructor gives all three defaults.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// A property grid shows this object as one expandable entry whose collapsed text is the
    /// ToString result.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class MasterCallCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        /// <summary>
        /// This is hidden from the grid yet remains a normal public property that code can set.
        /// </summary>
        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        /// <summary>
        /// The setter stores any string without checking it.
        /// </summary>
        [Description("Source address used to download this reference data. Automatic downloads require Internet access; existing local data remains available when automatic updates are disabled.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public MasterCallCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://www.supercheckpartial.com/MASTER.SCP";
        }
        public override string ToString()
        {
            return "Super Check Partial callsign list";
        }	

    }
}

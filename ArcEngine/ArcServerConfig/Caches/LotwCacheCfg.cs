/*
 * Settings for the Logbook of The World reference list: download and reload switches plus the
 * source address. The constructor points the address at the public activity CSV and turns both
 * switches on.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// The expandable converter shows these settings as children of one property grid row, which
    /// ToString titles.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class LotwCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        /// <summary>
        /// Browsable(false) hides this from the grid while leaving it settable from code.
        /// </summary>
        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        /// <summary>
        /// No check is done when Url is set; any string or null is stored.
        /// </summary>
        [Description("LoTW activity CSV from ARRL or a legacy one-callsign-per-line list. Downloads are validated and converted before activation; all listed callsigns count regardless of last upload age. Custom URLs and download opt-outs are preserved.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public LotwCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://lotw.arrl.org/lotw-user-activity.csv";
        }
        public override string ToString()
        {
            return "Logbook of The World reference list";
        }	

    }
}

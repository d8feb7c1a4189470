/*
 * Settings for the FOC membership reference list, kept in explicit backing fields rather than
 * auto-properties. Each property reads and writes its field directly with no added logic. As a
 * result, assembly code that uses autoDownload or downloadUrl sees exactly what the grid edits.
 * The constructor goes through the properties to turn both switches on and set the default
 * address.
 */
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches 
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class FocCacheCfg
    {
        /// <summary>
        /// This field is private, so outside this class only the AutoReload property reaches it.
        /// </summary>
        bool autoReload;
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        internal bool autoDownload;
        /// <summary>
        /// Like autoDownload above, this field is internal, so other code in the assembly can set
        /// it without the property. The Url accessor adds no checks, so both routes have the same
        /// effect.
        /// </summary>
        internal string downloadUrl;

        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload  
        {
            get { return autoDownload; }  
            set { autoDownload = value; } 
        } 

        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload  
        {
            get { return autoReload; }  
            set { autoReload = value; } 
        }

        [Description("Source address used to download this reference data. Automatic downloads require Internet access; existing local data remains available when automatic updates are disabled.")]
        [DisplayName("Download URL")]
        public string Url {
            get { return downloadUrl; }
            set { downloadUrl = value; }
        }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public FocCacheCfg() 
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://rbn.telegraphy.de/src/members/focmembers.txt";
        }
        public override string ToString()
        {
            return "FOC membership reference list";
        }

      

    }
}

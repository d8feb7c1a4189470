using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    /// <summary>
    /// Legacy IP lockout list. DatasetPolicyMigration folds its rules into the security policy and
    /// then turns both switches off, so the replaced file is neither fetched nor reloaded.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class IpLockoutCacheCfg
    {
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data. Turned off once the Security migration has imported these rules.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        /// <summary>
        /// Hidden from the grid, so it stays at its default unless code sets it.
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
        public IpLockoutCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            // The hosted address the source migration maps legacy IpLockout.dat addresses to.
            Url = "https://feeds.example/arc6.6/datasets/IpLockout.dat";
        }
        public override string ToString()
        {
            return "Legacy IP lockout list";
        }

    }
}

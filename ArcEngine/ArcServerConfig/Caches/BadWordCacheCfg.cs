using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches {
	/// <summary>
	/// Defines the configuration object for the badword.dat cache.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public sealed class BadWordCacheCfg {
		/// <summary>
		/// Whether or not to auto download the file from the Internet during
		/// Hard-Reset Maintenance.
		/// </summary>
		[Description("Download updated reference data weekly during scheduled maintenance. "
		             + "Requires Internet access. Disabling this retains existing local data.")]
		[DisplayName("Automatic Downloads")]
		public bool AutoDownload { get; set; }
		/// <summary>
		/// Whether or not to watch the local file and automatically reload the cache
		/// on changes.
		/// </summary>
		[Description("Reload this memory cache when its source text file changes, so updated "
		             + "local data can take effect without restarting the server.")]
		[DisplayName("Reload Changed Files")]
		[System.ComponentModel.Browsable(false)]
		public bool AutoReload { get; set; }
		/// <summary>
		/// Where to download the file from when AutoDownload is true.
		/// </summary>
		[Description("Source address used to download this reference data. Automatic downloads "
		             + "require Internet access; existing local data remains available when "
		             + "automatic updates are disabled.")]
		[DisplayName("Download URL")]
		public string Url { get; set; }
		/// <summary>
		/// Constructs a new BadWordCacheCfg object.
		/// </summary>
		public BadWordCacheCfg() {
			// Both switches start on, so a new configuration downloads and reloads this list
			// without operator action.
			AutoDownload = true;
			AutoReload = true;
			// This differs from the BadWord.dat address that UpgradeArcluster treats as the first
			// default, so only files still holding that older address get replaced.
			Url = "https://feeds.example/arc6.6/datasets/BadWord-rules-1.dat";
		}
		/// <summary>
		/// Standard overriden ToString function.  Returns a string describing this cache.
		/// </summary>
		/// <returns>The contanst string "Spot text checking list".</returns>
		public override string ToString() {
			// The property grid shows this text as the collapsed value of the expandable setting.
			return "Spot text checking list";
		}
	}
}

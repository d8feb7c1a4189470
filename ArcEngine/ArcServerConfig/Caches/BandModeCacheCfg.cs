using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches {
	/// <summary>
	/// Defines the configuration object for the bandmode.dat cache.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public sealed class BandModeCacheCfg {
		/// <summary>
		/// Upgrade compares against this same address spelled out literally, so both must change
		/// together.
		/// </summary>
		public const string HostedUrl =
			"https://feeds.example/arc6.6/datasets/BandMode.dat";
		/// <summary>
		/// Zero, from a new object or a saved file without this element, makes Upgrade review Url
		/// once. Upgrade then sets 1 whether or not Url was rewritten, so a custom address is
		/// examined only once.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public int EndpointRevision { get; set; }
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
		/// Constructs a new BandModeCacheCfg object.
		/// </summary>
		public BandModeCacheCfg() {
			AutoDownload = true;
			AutoReload = true;
			// Already the migration target, so a new object needs no rewrite.
			Url = HostedUrl;
		}
		/// <summary>
		/// Standard overriden ToString function.  Returns a string describing this cache.
		/// </summary>
		/// <returns>The contanst string "Frequency and mode reference data".</returns>
		public override string ToString() {
			// The property grid shows this text as the collapsed value of the expandable setting.
			return "Frequency and mode reference data";
		}
	}
}

/*
 * Rewrites the download URLs held in a cache configuration so they point at hosted feed endpoints.
 * Each step is gated by a revision counter on the configuration and stamps that counter, so it
 * runs once. Upgrade calls UpgradeArcluster and then UpgradeAuthoritative when not offline, then
 * the one-time BandMode and DxCluster rewrites, then a reflective pass that applies Map to every
 * cache with a writable Url. ResetDefaultSources instead overwrites the listed URLs with those of
 * a freshly built CacheCfgManager. Every step appends [setting, before, after] triples through
 * Record, and SaveWithHistory backs up the file, journals those triples and then writes the
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using ArcEngine.ArcServerConfig.Caches;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcServerConfig.Caches {
internal static class HostedFeedMigration {
	const string LegacyReplicaHost = "www.mirror-two.example";
	/// <summary>
	/// Builds the plain-http path on the legacy replica host; it is used only to fill the old-URL
	/// lists in UpgradeAuthoritative.
	/// </summary>
	static string LegacyReplicaUrl(string file) { return "http://www.mirror-two.example/downloads/AR6/lists/" + file; }
	/// <summary>
	/// Adds an entry only when the values differ by ordinal, case-sensitive comparison, so
	/// reassigning an unchanged URL leaves no trace in the journal.
	/// </summary>
	internal static void Record(List<string[]> changes, string field, string before, string after) { if (!string.Equals(before, after, StringComparison.Ordinal)) changes.Add(new[] { field, before, after }); }
	/// <summary>
	/// Returns the hosted .dat URL when url is a known legacy location for the dataset named by
	/// setting, and url unchanged otherwise. Example: setting "CallBlock" with a replica host and
	/// path "/downloads/AR6/lists/callblock.dat" matches, because the path comparison ignores case,
	/// and maps to the hosted CallBlock.dat.
	/// </summary>
	internal static string Map(string setting, string url) {
		Uri u;
		// Relative, non-http(s) or user-info URLs are returned untouched.
		if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) || u.UserInfo.Length != 0) return url;
		// First form: one of the replica hosts on the default port, with no query or fragment. The
		// setting name must equal one of the six names exactly, so settings such as Foc or Cty
		// never match here.
		if ((u.Host.Equals("mirror-one.example", StringComparison.OrdinalIgnoreCase) || u.Host.Equals("www.mirror-one.example", StringComparison.OrdinalIgnoreCase)
			|| u.Host.Equals("mirror-two.example", StringComparison.OrdinalIgnoreCase) || u.Host.Equals(LegacyReplicaHost, StringComparison.OrdinalIgnoreCase))
			&& u.IsDefaultPort && u.Query.Length == 0 && u.Fragment.Length == 0)
			foreach (var name in new[] { "BadWord", "BandMode", "CallBlock", "ConnectBlock", "DxSpotBlock", "IpLockout" })
				if (setting == name && u.AbsolutePath.Equals("/downloads/AR6/lists/" + name + ".dat", StringComparison.OrdinalIgnoreCase))
					return "https://feeds.example/arc6.6/datasets/" + name + ".dat";
		// Second form: the older update host, where a ".txt" path under /Arc6Updates/ maps to the
		// hosted ".dat". A replica-host URL whose path failed above also fails here, because its
		// host differs.
		if (!u.IsDefaultPort || u.Query.Length != 0 || u.Fragment.Length != 0 || (!u.Host.Equals("oldupdates.example", StringComparison.OrdinalIgnoreCase) && !u.Host.Equals("www.oldupdates.example", StringComparison.OrdinalIgnoreCase))) return url;
		foreach (var name in new[] { "BadWord", "BandMode", "CallBlock", "ConnectBlock", "DxSpotBlock", "IpLockout" })
			if (setting == name && u.AbsolutePath.Equals("/Arc6Updates/" + name + ".txt", StringComparison.OrdinalIgnoreCase))
				return "https://feeds.example/arc6.6/datasets/" + name + ".dat";
		return url;
	}
	/// <summary>
	/// Applies the same shape and host checks as Map's first form, but against one exact path given
	/// by the caller, compared without regard to case.
	/// </summary>
	static bool IsReplica(string url, string path) {
		Uri u;
		return Uri.TryCreate(url, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && u.UserInfo.Length == 0
			&& u.IsDefaultPort && u.Query.Length == 0 && u.Fragment.Length == 0
			&& (u.Host.Equals("mirror-one.example", StringComparison.OrdinalIgnoreCase)
			 || u.Host.Equals("www.mirror-one.example", StringComparison.OrdinalIgnoreCase)
			 || u.Host.Equals("mirror-two.example", StringComparison.OrdinalIgnoreCase)
			 || u.Host.Equals(LegacyReplicaHost, StringComparison.OrdinalIgnoreCase))
			&& u.AbsolutePath.Equals(path, StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Returns true when any gated step ran, even if it changed no URL. The reflective branch
	/// always returns true once it stamps HostedEndpointRevision.
	/// </summary>
	internal static bool Upgrade(CacheCfgManager caches, List<string[]> changes) {
		// When offline, neither method is called and their revision counters stay as they were, so
		// they run on a later call made online.
		bool arclusterChanged = !RecoveryRuntime.IsOffline && UpgradeArcluster(caches, changes);
		bool authoritativeChanged = !RecoveryRuntime.IsOffline && UpgradeAuthoritative(caches, changes);
		// Custom BandMode URLs are kept, but the revision is still stamped, so the URL is never
		// checked again.
		bool migrateBandMode = caches.BandMode != null && caches.BandMode.EndpointRevision < 1;
		if (migrateBandMode) {
			string old = caches.BandMode.Url;
			string mapped = Map("BandMode", old);
			// Preserve custom feeds; only replica and hosted URLs are rewritten.
			if (IsReplica(mapped, "/downloads/AR6/lists/BandMode.dat") || string.Equals(mapped, "https://feeds.example/arc6.6/datasets/BandMode.dat", StringComparison.OrdinalIgnoreCase)) {
				caches.BandMode.Url = "https://feeds.example/arc6.6/datasets/BandMode.dat";
				Record(changes, "Caches/BandMode/Url", old, caches.BandMode.Url);
			}
			caches.BandMode.EndpointRevision = 1;
		}
		// UpgradeAuthoritative has already run by this point. If it ran, it has moved the old list
		// URL to its new source, so this match fails. If it was skipped offline, the URL may
		// become the hosted DxCluster.dat, which is on UpgradeAuthoritative's old list and gets
		// replaced on a later call made online.
		bool migrateDxCluster = caches.DxCluster != null && caches.DxCluster.EndpointRevision < 1;
		if (migrateDxCluster) {
			string old = caches.DxCluster.Url;
			Uri u;
			if (Uri.TryCreate(old, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
				&& u.UserInfo.Length == 0 && u.IsDefaultPort && u.Query.Length == 0 && u.Fragment.Length == 0
				&& (u.Host.Equals("dxcluster.info", StringComparison.OrdinalIgnoreCase) || u.Host.Equals("www.dxcluster.info", StringComparison.OrdinalIgnoreCase))
				&& u.AbsolutePath.Equals("/files/dxclusters.dat", StringComparison.OrdinalIgnoreCase)) {
				caches.DxCluster.Url = "https://feeds.example/arc6.6/datasets/DxCluster.dat";
				Record(changes, "Caches/DxCluster/Url", old, caches.DxCluster.Url);
			}
			caches.DxCluster.EndpointRevision = 1;
		}
		// Once the reflective pass has stamped its revision, only the outcome of the earlier steps
		// is reported.
		if (caches.HostedEndpointRevision >= 1)
			return arclusterChanged || authoritativeChanged || migrateDxCluster || migrateBandMode;
		// Only properties whose type exposes a writable string Url take part. Other properties,
		// such as counters, are skipped because GetProperty returns null for them.
		foreach (var prop in typeof(CacheCfgManager).GetProperties()) {
			PropertyInfo url = prop.PropertyType.GetProperty("Url");
			if (url == null || url.PropertyType != typeof(string) || !url.CanWrite) continue;
			object cache = prop.GetValue(caches, null);
			if (cache == null) continue;
			// The property name is passed as Map's setting, so only properties named after one of
			// Map's six datasets can change.
			string old = (string)url.GetValue(cache, null), mapped = Map(prop.Name, old);
			if (!string.Equals(old, mapped, StringComparison.Ordinal)) {
				url.SetValue(cache, mapped, null);
				Record(changes, "Caches/" + prop.Name + "/Url", old, mapped);
			}
		}
		// Callbook keeps separate FccUrl and VeUrl fields, so the loop above skips it. Its replica
		// paths are redirected to the public sources, and each before value is recorded ahead of
		// the assignment.
		var callbook = caches.Callbook;
		if (IsReplica(callbook.FccUrl, "/downloads/AR6/fcc/complete/l_amat.zip")) {
			Record(changes, "Caches/Callbook/FccUrl", callbook.FccUrl, "https://data.fcc.gov/download/pub/uls/complete/l_amat.zip");
			callbook.FccUrl = "https://data.fcc.gov/download/pub/uls/complete/l_amat.zip";
		}
		if (IsReplica(callbook.VeUrl, "/downloads/AR6/ve/datafiles/amateur.zip")) {
			Record(changes, "Caches/Callbook/VeUrl", callbook.VeUrl, "https://apc-cap.ic.gc.ca/datafiles/amateur.zip");
			callbook.VeUrl = "https://apc-cap.ic.gc.ca/datafiles/amateur.zip";
		}
		caches.HostedEndpointRevision = 1;
		return true;
	}
	/// <summary>
	/// Names listed in CustomDatasetSources are left out. The list is split on commas, semicolons,
	/// spaces and line breaks and matched without regard to case, so "cty; lotw" excludes Cty and
	/// Lotw.
	/// </summary>
	internal static bool UpgradeAuthoritative(CacheCfgManager caches, List<string[]> changes) {
		if (caches.AuthoritativeSourceRevision >= 1) return false;
		HashSet<string> custom = new HashSet<string>((caches.CustomDatasetSources ?? "").Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
		// Reset only known prior AR6 defaults; custom sources are preserved.
		foreach (var source in new[] {
			new { Name = "Cty", Old = new[] { "http://www.country-files.com/cty/cty_wt_mod.dat", "http://country-files.com/cty/cty_wt_mod.dat" }, New = "https://www.country-files.com/cty/cty_wt_mod.dat" },
			new { Name = "MasterCall", Old = new[] { "http://www.supercheckpartial.com/MASTER.SCP", "http://supercheckpartial.com/MASTER.SCP" }, New = "https://www.supercheckpartial.com/MASTER.SCP" },
			new { Name = "Lotw", Old = new[] { "http://www.lotwlist.example/lotw/lotw1.txt", "http://lotwlist.example/lotw/lotw1.txt", "https://www.lotwlist.example/lotw/lotw1.txt", "https://lotwlist.example/lotw/lotw1.txt" }, New = "https://lotw.arrl.org/lotw-user-activity.csv" },
			new { Name = "DxCluster", Old = new[] { "https://feeds.example/arc6.6/datasets/DxCluster.dat", "http://www.dxcluster.info/files/dxclusters.dat", "https://www.dxcluster.info/files/dxclusters.dat", LegacyReplicaUrl("dxclusters.dat"), "http://www.mirror-one.example/downloads/AR6/lists/dxclusters.dat" }, New = "https://www.dxcluster.info/telnet/index.php" },
			new { Name = "Top100", Old = new[] { "https://feeds.example/arc6.6/datasets/DxPubTop100.dat", LegacyReplicaUrl("DxPubTop100.dat"), "http://www.mirror-one.example/downloads/AR6/lists/DxPubTop100.dat", "http://www.oldupdates.example/Arc6Updates/DxPubTop100.txt" }, New = "https://clublog.org/mostwanted.php?api=1" }
		}) {
			if (custom.Contains(source.Name)) continue;
			// Each Name must equal a CacheCfgManager property name, because it is looked up by
			// reflection.
			object cache = typeof(CacheCfgManager).GetProperty(source.Name).GetValue(caches, null);
			PropertyInfo url = cache.GetType().GetProperty("Url");
			string old = (string)url.GetValue(cache, null);
			// Only an exact, case-insensitive match against a listed old default is replaced,
			// which keeps any other URL.
			if (Array.FindIndex(source.Old, s => s.Equals(old, StringComparison.OrdinalIgnoreCase)) >= 0) {
				url.SetValue(cache, source.New, null); Record(changes, "Caches/" + source.Name + "/Url", old, source.New);
			}
		}
		// Stamped even when nothing matched, which is why the method returns true regardless.
		caches.AuthoritativeSourceRevision = 1;
		return true;
	}
	/// <summary>
	/// Revision 0 rewrites every non-custom entry in HostedDatasets.Files. Revisions 1 and 2
	/// rewrite only the stale defaults: BadWord while the revision is below 2, and Foc at either
	/// revision. Example: previous 1 with BadWord still at the original BadWord.dat becomes the
	/// hosted URL for the entry's file name, while a changed BadWord URL is kept.
	/// </summary>
	internal static bool UpgradeArcluster(CacheCfgManager caches, List<string[]> changes) {
		if (caches.ArclusterDatasetRevision >= 3) return false;
		int previous = caches.ArclusterDatasetRevision;
		HashSet<string> custom = new HashSet<string>((caches.CustomDatasetSources ?? "").Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
		foreach (var item in ArcShared.MaintenanceUpdates.HostedDatasets.Files) {
			if (custom.Contains(item.Key)) continue;
			if (previous >= 1) {
				// Entries from earlier revisions are kept, except the original BadWord.dat and FocMembers.dat defaults.
				bool badWordDefault = previous < 2 && item.Key == "BadWord" && caches.BadWord.Url == "https://feeds.example/arc6.6/datasets/BadWord.dat";
				bool focDefault = item.Key == "Foc" && caches.Foc.Url == "https://feeds.example/arc6.6/datasets/FocMembers.dat";
				if (!badWordDefault && !focDefault) continue;
			}
			object cache = typeof(CacheCfgManager).GetProperty(item.Key).GetValue(caches, null);
			if (cache == null) continue;
			var url = cache.GetType().GetProperty("Url");
			string old = (string)url.GetValue(cache, null);
			// Foc takes its members list from an external URL, and every other entry takes the
			// hosted datasets path plus the entry's value.
			string replacement = item.Key == "Foc" ? "https://rbn.telegraphy.de/src/members/focmembers.txt" : "https://feeds.example/arc6.6/datasets/" + item.Value;
			url.SetValue(cache, replacement, null);
			Record(changes, "Caches/" + item.Key + "/Url", old, replacement);
		}
		caches.ArclusterDatasetRevision = 3;
		// The counter change is journalled as well and always differs, for example "0" to "3".
		Record(changes, "Caches/ArclusterDatasetRevision", previous.ToString(), "3");
		return true;
	}
	/// <summary>
	/// Before any write, it throws if any required cache object is null, so a configuration is
	/// never half reset. Unchanged URLs add no entries, because Record skips equal values.
	/// </summary>
	internal static bool ResetDefaultSources(CacheCfgManager caches, List<string[]> changes) {
		if (caches.DefaultSourceUrlRevision >= 1) return false;
		if (caches.BadWord == null || caches.BandMode == null || caches.CallBlock == null || caches.ConnectBlock == null || caches.DxSpotBlock == null
			|| caches.Cty == null || caches.DxCluster == null || caches.Lotw == null || caches.MasterCall == null || caches.Foc == null
			|| caches.Top100 == null || caches.Callbook == null)
			throw new InvalidDataException("The dataset URL configuration is incomplete.");
		// The defaults come from whatever a new CacheCfgManager sets in its constructor.
		var defaults = new CacheCfgManager();
		Record(changes, "Caches/BadWord/Url", caches.BadWord.Url, defaults.BadWord.Url); caches.BadWord.Url = defaults.BadWord.Url;
		Record(changes, "Caches/BandMode/Url", caches.BandMode.Url, defaults.BandMode.Url); caches.BandMode.Url = defaults.BandMode.Url;
		Record(changes, "Caches/CallBlock/Url", caches.CallBlock.Url, defaults.CallBlock.Url); caches.CallBlock.Url = defaults.CallBlock.Url;
		Record(changes, "Caches/ConnectBlock/Url", caches.ConnectBlock.Url, defaults.ConnectBlock.Url); caches.ConnectBlock.Url = defaults.ConnectBlock.Url;
		Record(changes, "Caches/DxSpotBlock/Url", caches.DxSpotBlock.Url, defaults.DxSpotBlock.Url); caches.DxSpotBlock.Url = defaults.DxSpotBlock.Url;
		Record(changes, "Caches/Cty/Url", caches.Cty.Url, defaults.Cty.Url); caches.Cty.Url = defaults.Cty.Url;
		Record(changes, "Caches/DxCluster/Url", caches.DxCluster.Url, defaults.DxCluster.Url); caches.DxCluster.Url = defaults.DxCluster.Url;
		Record(changes, "Caches/Lotw/Url", caches.Lotw.Url, defaults.Lotw.Url); caches.Lotw.Url = defaults.Lotw.Url;
		Record(changes, "Caches/MasterCall/Url", caches.MasterCall.Url, defaults.MasterCall.Url); caches.MasterCall.Url = defaults.MasterCall.Url;
		Record(changes, "Caches/Foc/Url", caches.Foc.Url, defaults.Foc.Url); caches.Foc.Url = defaults.Foc.Url;
		Record(changes, "Caches/Top100/Url", caches.Top100.Url, defaults.Top100.Url); caches.Top100.Url = defaults.Top100.Url;
		Record(changes, "Caches/Callbook/FccUrl", caches.Callbook.FccUrl, defaults.Callbook.FccUrl); caches.Callbook.FccUrl = defaults.Callbook.FccUrl;
		Record(changes, "Caches/Callbook/VeUrl", caches.Callbook.VeUrl, defaults.Callbook.VeUrl); caches.Callbook.VeUrl = defaults.Callbook.VeUrl;
		// The current revision is read for the journal before it is overwritten.
		Record(changes, "Caches/DefaultSourceUrlRevision", caches.DefaultSourceUrlRevision.ToString(), "1");
		caches.DefaultSourceUrlRevision = 1;
		return true;
	}
	/// <summary>
	/// The order matters. The backup folder, a copy of the current file and the journal of planned
	/// changes are all written and flushed before the target is touched, and applied.txt appears
	/// only after the replacement succeeds.
	/// </summary>
	internal static void SaveWithHistory(ArcServerCfg config, string path, List<string[]> changes) {
		string history = ServerDataRuntime.UpgradeHistoryRoot;
		// A history root that already exists as a reparse point is refused. A missing root is
		// created by CreateDirectory below.
		if (Directory.Exists(history) && (File.GetAttributes(history) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked upgrade-history directory refused.");
		// A UTC timestamp plus a GUID keeps two saves in the same second from sharing a folder.
		string backup = Path.Combine(history, "feeds-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(backup);
		using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), copy = new FileStream(Path.Combine(backup, "ArcServerCfg.before.xml"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { source.CopyTo(copy); copy.Flush(true); }
		using (var journal = new FileStream(Path.Combine(backup, "planned-url-changes.xml"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
			// CloseOutput is false so the journal stream stays open after the writer is disposed,
			// which allows the flush to disk below.
			using (XmlWriter w = XmlWriter.Create(journal, new XmlWriterSettings { Indent = true, CloseOutput = false })) {
				w.WriteStartElement("FeedMigration"); w.WriteAttributeString("revision", "1");
				// Each triple becomes a Change element, with the setting as an attribute and the
				// Before and After values as child elements.
				foreach (var change in changes) { w.WriteStartElement("Change"); w.WriteAttributeString("setting", change[0]); w.WriteElementString("Before", change[1]); w.WriteElementString("After", change[2]); w.WriteEndElement(); }
				w.WriteEndElement();
			}
			journal.Flush(true);
		}
		// The temporary file sits beside the target with a unique name, so File.Replace can swap
		// it in. The finally block deletes it if the replacement did not consume it.
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new XmlSerializer(typeof(ArcServerCfg)).Serialize(output, config); output.Flush(true); }
			File.Replace(temp, path, null);
			File.WriteAllText(Path.Combine(backup, "applied.txt"), "Configuration saved with endpoint migration revision 1.\r\n");
		} finally { if (File.Exists(temp)) File.Delete(temp); }
	}
}
}

/*
 * Finds, downloads and stages an update kit, remembers each installation's update channel, and
 * builds release notes for the user to read. Download drives the main path: it checks the manifest
 * again, fetches the ZIP within its declared byte count and checks its SHA-256. It then extracts
 * the ZIP with per-entry path and size checks, confirms the kit's programs carry the offered
 * version, and renames the staging folder to a ready folder with a handoff text. Every network
 * read goes through Fetch and CopyBounded, which pin the host, path prefix and a byte limit.
 * Channel preferences are an XML file keyed by a hash of the installation path. Release history is
 * optional and falls back to the offered notes alone.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace ArcServer
{
	/// <summary>
	/// Fetches and stages a complete AR-Cluster 6 update from the single
	/// update-source.example publication path. The application never replaces its own
	/// files; a separate setup program performs the upgrade.
	/// </summary>
	internal static class UpdateDelivery
	{
		/// <summary>
		/// Size caps: 256 MiB for the downloaded ZIP (also the largest Bytes a manifest may
		/// declare) and 1 GiB for the sum of declared entry sizes during extraction.
		/// </summary>
		internal const long MaximumArtifactBytes = 268435456;
		internal const long MaximumExpandedBytes = 1073741824;
		/// <summary>
		/// Builds the manifest address from a fixed set of values only, so ("stable", "x64") gives
		/// a path ending in /updates/arc6/stable-x64.xml and anything else throws before any
		/// request.
		/// </summary>
		internal static Uri ManifestUri(string channel, string architecture)
		{
			if (channel != "stable" && channel != "trial") throw new InvalidDataException("Unknown update channel.");
			if (architecture != "x64" && architecture != "x86") throw new InvalidDataException("Unknown architecture.");
			return new Uri("https://update-source.example/updates/arc6/" + channel + "-" + architecture + ".xml");
		}
		/// <summary>
		/// Accepts only an absolute https URL on the fixed host and port 443, with no user info,
		/// query or fragment, under the /updates/arc6/ prefix; Parse and Fetch both route addresses
		/// through here.
		/// </summary>
		internal static Uri ValidateUrl(string value)
		{
			Uri uri;
			if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
				!string.Equals(uri.Host, "update-source.example", StringComparison.OrdinalIgnoreCase) || uri.Port != 443 ||
				uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0 ||
				!uri.AbsolutePath.StartsWith("/updates/arc6/", StringComparison.Ordinal))
				throw new InvalidDataException("Updates must use HTTPS on update-source.example/updates/arc6/ without redirects.");
			return uri;
		}
		/// <summary>
		/// Turns a manifest stream into an UpdateRelease, rejecting anything not tied to the
		/// requested channel and architecture; now is the caller's UTC clock, used only for the
		/// future-date check.
		/// </summary>
		internal static UpdateRelease Parse(Stream stream, string channel, string architecture, DateTime now)
		{
			XmlDocument document = new XmlDocument();
			// The resolver is cleared and DTDs are prohibited so the manifest cannot pull in
			// external content, and the 65536-character cap bounds the parse.
			document.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null,
				MaxCharactersInDocument = 65536
			})) document.Load(reader);
			XmlElement root = document.DocumentElement;
			// The root must carry exactly one attribute, schema="1"; any extra attribute is
			// rejected rather than ignored.
			if (root == null || root.Name != "Arc6Update" || root.GetAttribute("schema") != "1" || root.Attributes.Count != 1)
				throw new InvalidDataException("Unsupported update manifest.");
			Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
			HashSet<string> allowed = new HashSet<string>(new string[] {
				"Version", "Architecture", "Channel", "PublishedUtc", "ExpiresUtc", "Artifact", "Bytes", "Sha256", "ReleaseNotes", "Urgency"
			});
			// Comments and whitespace between fields are skipped; every other node must be one of
			// the ten named elements, appearing once, with no attributes and only text inside.
			foreach (XmlNode node in root.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.Comment) continue;
				if (node.NodeType != XmlNodeType.Element || !allowed.Contains(node.Name) || fields.ContainsKey(node.Name) || node.Attributes.Count != 0)
					throw new InvalidDataException("Unexpected or duplicate manifest field.");
				foreach (XmlNode child in node.ChildNodes)
					if (child.NodeType != XmlNodeType.Text && child.NodeType != XmlNodeType.CDATA && child.NodeType != XmlNodeType.Whitespace)
						throw new InvalidDataException("Manifest fields must contain plain text.");
				fields.Add(node.Name, node.InnerText.Trim());
			}
			// With duplicates and unknown names already rejected, an equal count means all ten
			// fields are present.
			if (fields.Count != allowed.Count) throw new InvalidDataException("Incomplete update manifest.");
			Version version;
			long bytes;
			DateTime published, expires;
			if (!Version.TryParse(fields["Version"], out version) || version.Major != 6 || version.Minor != 6 ||
				version.Build < 0 || version.Revision < 0 || fields["Version"] != version.ToString() ||
				fields["Architecture"] != architecture || fields["Channel"] != channel ||
				!long.TryParse(fields["Bytes"], NumberStyles.None, CultureInfo.InvariantCulture, out bytes) ||
				bytes < 1 || bytes > MaximumArtifactBytes ||
				!Regex.IsMatch(fields["Sha256"], "\\A[0-9a-fA-F]{64}\\z") ||
				fields["ReleaseNotes"].Length < 1 || fields["ReleaseNotes"].Length > 16000 ||
				!DateTime.TryParseExact(fields["PublishedUtc"], "yyyy-MM-dd'T'HH:mm:ss'Z'",
					CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out published) ||
				!DateTime.TryParseExact(fields["ExpiresUtc"], "yyyy-MM-dd'T'HH:mm:ss'Z'",
					CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires) ||
				expires <= published || expires - published > TimeSpan.FromDays(14) ||
				(fields["Urgency"] != "normal" && fields["Urgency"] != "critical"))
				throw new InvalidDataException("Invalid or incompatible update manifest.");
			// A five-minute allowance absorbs small clock differences; a listing stamped further
			// ahead than that is blamed on this computer's clock.
			if (published > now.AddMinutes(5))
				throw new InvalidDataException("The update listing is dated in the future. Check this computer's date and time.");
			// The artifact address faces the same host and prefix rules as the manifest and must
			// name a .zip path.
			Uri artifact = ValidateUrl(fields["Artifact"]);
			if (!artifact.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)) throw new InvalidDataException("Expected a ZIP update kit.");
			// Notes are rewritten so every line break becomes CRLF: "a\nb\rc" becomes
			// "a\r\nb\r\nc".
			return new UpdateRelease
			{
				Version = version, Architecture = architecture, Channel = channel,
				Notes = fields["ReleaseNotes"].Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"),
				Artifact = artifact, Bytes = bytes, Sha256 = fields["Sha256"], ExpiresUtc = expires, Urgency = fields["Urgency"]
			};
		}

		/// <summary>Uses the system trust store, with redirects disabled.</summary>
		internal static void Fetch(Uri uri, Stream destination, long limit, CancellationToken token)
		{
			// Validated again here because callers can pass any Uri, including the release history
			// address.
			ValidateUrl(uri.AbsoluteUri);
			using (HttpClientHandler handler = new HttpClientHandler())
			{
				// Redirects are off so a response can only come from the validated address; a
				// redirect status is not 200 and is rejected below.
				handler.AllowAutoRedirect = false;
				handler.CheckCertificateRevocationList = true;
				handler.SslProtocols = SslProtocols.Tls12;
				handler.AutomaticDecompression = DecompressionMethods.None;
				handler.UseCookies = false;
				using (HttpClient client = new HttpClient(handler))
				{
					client.Timeout = TimeSpan.FromSeconds(30);
					using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
					{
						request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
						// Blocks on the async call; ResponseHeadersRead lets the length check run
						// before the body is read.
						using (HttpResponseMessage response = client.SendAsync(
							request, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
						{
							// A missing .xml file is reported as an unpublished channel so callers
							// can tell it apart from other failures; a missing ZIP falls through
							// to the generic rejection.
							if (response.StatusCode == HttpStatusCode.NotFound && uri.AbsolutePath.EndsWith(".xml", StringComparison.Ordinal))
								throw new UpdateChannelNotPublishedException();
							// A missing Content-Length makes the lifted comparison false, so such
							// responses go on and CopyBounded enforces the limit while reading.
							if (response.StatusCode != HttpStatusCode.OK ||
								response.Content.Headers.ContentLength > limit)
								throw new InvalidDataException("Update server did not return an acceptable file.");
							// Cancelling disposes the response stream, which breaks a Read blocked
							// on the network; the registration is disposed before the stream's
							// using block ends.
							using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
							using (CancellationTokenRegistration registration =
								token.Register(delegate { input.Dispose(); }))
								CopyBounded(input, destination, limit, token);
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies until Read returns zero, throwing once the running total passes limit, so the
		/// destination never receives more than limit bytes.
		/// </summary>
		internal static void CopyBounded(Stream source, Stream destination, long limit, CancellationToken token)
		{
			byte[] buffer = new byte[65536];
			long total = 0;
			for (int read; (read = source.Read(buffer, 0, buffer.Length)) != 0; )
			{
				token.ThrowIfCancellationRequested();
				total += read;
				// The check comes before Write: with limit 100 and reads of 64 and 40, the total
				// reaches 104 and throws before the second chunk is written.
				if (total > limit) throw new InvalidDataException("Update file exceeds its size limit.");
				destination.Write(buffer, 0, read);
			}
			// Catches a cancellation that arrives during the final read that returned zero.
			token.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Checks the downloaded file against the manifest's byte count and SHA-256; the length
		/// test runs first, so a wrong-sized file is rejected without hashing.
		/// </summary>
		internal static void VerifyArtifact(string path, UpdateRelease release)
		{
			using (FileStream source = File.OpenRead(path))
			using (SHA256 sha = SHA256.Create())
			{
				// BitConverter gives upper-case hex with hyphens; after removing the hyphens the
				// comparison ignores case, matching a manifest that uses either case.
				if (source.Length != release.Bytes || !string.Equals(
					BitConverter.ToString(sha.ComputeHash(source)).Replace("-", ""),
					release.Sha256, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Update ZIP length or SHA-256 verification failed.");
			}
		}

		/// <summary>
		/// Extracts into destination, checking every entry before anything is written for it; a
		/// failure can leave the entries written so far in place.
		/// </summary>
		internal static void Extract(string archive, string destination, CancellationToken token)
		{
			HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			long expanded = 0;
			using (ZipArchive zip = ZipFile.OpenRead(archive))
			{
				// Entry count and the running declared size both bound the work done for one
				// archive.
				if (zip.Entries.Count > 1024) throw new InvalidDataException("Too many update files.");
				foreach (ZipArchiveEntry entry in zip.Entries)
				{
					token.ThrowIfCancellationRequested();
					string name = entry.FullName.Replace('\\', '/');
					bool directory = name.EndsWith("/", StringComparison.Ordinal);
					// Backslashes were turned into slashes above, so each segment is tested on its
					// own: empty, "." and ".." segments, invalid file-name characters, trailing
					// dots or spaces, and reserved device names such as "con.txt" or "LPT1" are
					// all rejected.
					string[] parts = name.TrimEnd('/').Split('/');
					foreach (string part in parts)
						if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
							part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, "\\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|\\z)",
								RegexOptions.IgnoreCase))
							throw new InvalidDataException("Unsafe update ZIP path.");
					// The path set ignores case, so "Docs/a.txt" and "docs/A.txt" count as
					// duplicates. Entries whose external attributes carry the tested link bits are
					// rejected too.
					if (!paths.Add(name.TrimEnd('/')) || (entry.ExternalAttributes & 0x0400) != 0 ||
						((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Duplicate or linked ZIP entry.");
					// Uses each entry's declared uncompressed size, so an oversized archive fails
					// before the entry that crosses the cap is written.
					expanded += entry.Length;
					if (expanded > MaximumExpandedBytes) throw new InvalidDataException("Expanded update is too large.");
					// The output is rebuilt from the checked segments, not from the raw entry
					// name.
					string output = Path.Combine(destination, string.Join(Path.DirectorySeparatorChar.ToString(), parts));
					if (directory) Directory.CreateDirectory(output);
					else
					{
						Directory.CreateDirectory(Path.GetDirectoryName(output));
						using (Stream source = entry.Open())
						using (FileStream target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
						{
							// The declared length is the copy limit, so an entry that inflates
							// past its header throws, and the length check after it catches one
							// that ends short. CreateNew above fails if the file already exists.
							CopyBounded(source, target, entry.Length, token);
							if (target.Length != entry.Length) throw new InvalidDataException("Truncated ZIP entry.");
						}
					}
				}
			}
		}
		/// <summary>
		/// Compares every offered field except ExpiresUtc, so a republished listing that only moves
		/// its expiry still matches the selection.
		/// </summary>
		internal static void RequireSameOffer(UpdateRelease selected, UpdateRelease current)
		{
			if (selected.Version != current.Version || selected.Architecture != current.Architecture ||
				selected.Channel != current.Channel || selected.Artifact != current.Artifact ||
				selected.Bytes != current.Bytes ||
				!string.Equals(selected.Sha256, current.Sha256, StringComparison.OrdinalIgnoreCase) ||
				selected.Notes != current.Notes || selected.Urgency != current.Urgency)
				throw new InvalidDataException("The published update offer changed. Check for updates again and review the current release before downloading.");
		}

		/// <summary>
		/// Fetches the current manifest (at most 65536 bytes) and requires it to describe exactly
		/// the offer the user chose.
		/// </summary>
		private static void RevalidateOffer(UpdateRelease selected, CancellationToken token)
		{
			using (MemoryStream manifest = new MemoryStream())
			{
				Fetch(ManifestUri(selected.Channel, selected.Architecture), manifest, 65536, token);
				manifest.Position = 0;
				RequireSameOffer(selected, Parse(manifest, selected.Channel, selected.Architecture, DateTime.UtcNow));
			}
		}

		/// <summary>
		/// Returns the path of the ready folder; installed is the running version and installation
		/// its folder.
		/// </summary>
		internal static string Download(UpdateRelease release, Version installed, string installation, CancellationToken token)
		{
			// Refuses anything not newer than the installed version, such as an equal or older
			// offer.
			if (release.Version <= installed) throw new InvalidDataException("Check for updates again before downloading.");
			RevalidateOffer(release, token);
			// Each attempt gets its own GUID-named folder, so concurrent or repeated downloads
			// never share files.
			string staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"AR-Cluster", "Updates", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(staging);
			string archive = Path.Combine(staging, "download.partial");
			string stage = Path.Combine(staging, "incomplete");
			try
			{
				// CreateNew cannot reuse an existing file, and the release's byte count is the
				// transfer limit.
				using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					Fetch(release.Artifact, output, release.Bytes, token);
				VerifyArtifact(archive, release);
				Directory.CreateDirectory(stage);
				Extract(archive, stage, token);
				// Order matters: the hash is proven before the ZIP is opened, and the kit contents
				// are checked before the final manifest check and handoff.
				ValidateKit(stage, release);
				// Re-read the bounded manifest after the final network operation
				// and immediately before staging/handoff are published.
				RevalidateOffer(release, token);
				// The origin record and handoff text are written inside the incomplete folder, so
				// they only appear under the ready name once the final move succeeds.
				Arc6Update.UpdateOrigin.Write(stage, installation);
				token.ThrowIfCancellationRequested();
				// Kits without a setup program are pointed at their upgrade program.
				string setupProgram = File.Exists(Path.Combine(stage, "ARC6-Setup.exe")) ? "ARC6-Setup.exe" : "ARC6-Upgrade.exe";
				File.WriteAllText(Path.Combine(stage, "UPDATE-HANDOFF.txt"),
					"Verified HTTPS download: " + Convert.ToString(release.Artifact) + "\r\nSHA-256: " + release.Sha256 +
					"\r\nVersion: " + Convert.ToString(release.Version) +
					"\r\nInstallation: " + Path.GetFullPath(installation).TrimEnd('\\') + "\r\n\r\n" + release.Notes +
					"\r\n\r\nPause any external monitor that would restart this AR-Cluster instance. The kit must be in a short writable " +
					"folder (at most 130 characters), outside the installation, on the same drive as the installation. Copy the entire ready kit to " +
					"that drive if necessary. Then run " + setupProgram + ". Setup verifies the selected " +
					"instance and can ask it to close normally; it never force-stops a process. Its bound installation path is shown " +
					"but cannot be changed. After a successful upgrade, you can choose whether to start the upgraded instance. " +
					"Follow QUICKSTART.txt (INPLACE-QUICKSTART.txt in older kits) and retain the maintenance baseline for rollback.");
				string ready = Path.Combine(staging, "ARC6-" + Convert.ToString(release.Version));
				File.Move(archive, Path.Combine(staging, "verified.zip"));
			Arc6Update.UpdateCacheOwnership.WriteReady(ready, installation, release.Version, release.Sha256, release.Bytes);
			Arc6Update.UpdateCacheOwnership.WriteLocator(stage, ready);
			// The rename comes last, after the ownership records have been written, so the folder
			// takes its ready name only once they exist.
			Directory.Move(stage, ready);
				return ready;
			}
			catch
			{
				// Only the partial archive is removed on failure; the exception is rethrown
				// unchanged.
				if (File.Exists(archive)) File.Delete(archive);
				throw;
			}
		}

		/// <summary>
		/// Checks that the extracted kit holds the programs expected for its version; required
		/// files may sit under a Support folder or, when there is none, at the kit root.
		/// </summary>
		internal static void ValidateKit(string stage, UpdateRelease release)
		{
			string support = Directory.Exists(Path.Combine(stage, "Support")) ? Path.Combine(stage, "Support") : stage;
			bool hardenedSupport = release.Version >= new Version(6, 6, 74, 0);
			string engine = Path.Combine(support, hardenedSupport ? "ARC6-Maintenance.exe" : "ARC6-Upgrade.exe");
			if (!File.Exists(engine) || AssemblyName.GetAssemblyName(engine).Version != release.Version ||
				!File.Exists(Path.Combine(support, "inplace-upgrade.ps1")) ||
				!File.Exists(Path.Combine(stage, "INPLACE-QUICKSTART.txt")))
				throw new InvalidDataException("The ZIP is not the expected ARC6 upgrade kit.");
			if (release.Version >= new Version(6, 6, 71, 0))
			{
				string setup = Path.Combine(stage, "ARC6-Setup.exe");
				string setupVersion = File.Exists(setup) ? FileVersionInfo.GetVersionInfo(setup).FileVersion : null;
				if (setupVersion == null || !string.Equals(setupVersion.Trim(), release.Version.ToString(), StringComparison.Ordinal))
					throw new InvalidDataException("The ZIP has no matching ARC6 setup program.");
			}
			if (release.Version >= new Version(6, 6, 72, 0))
			{
				string headless = Path.Combine(support, hardenedSupport ? "ARC6-Setup-Worker.exe" : "ARC6-Upgrade-Headless.exe");
				if (!File.Exists(headless) || AssemblyName.GetAssemblyName(headless).Version != release.Version)
					throw new InvalidDataException("The ZIP has no matching headless upgrade bridge.");
			}
			// The packaged server build must match the manifest's version and its architecture,
			// x64 mapping to Amd64 and x86 to X86; a missing file fails in GetAssemblyName.
			AssemblyName remote = AssemblyName.GetAssemblyName(Path.Combine(support, "source", "ArcServer",
				"bin", release.Architecture, "Release", "ArcServer.exe"));
			if (remote.Version != release.Version || remote.ProcessorArchitecture !=
				(release.Architecture == "x64" ? ProcessorArchitecture.Amd64 : ProcessorArchitecture.X86))
				throw new InvalidDataException("The kit's server version or architecture does not match its manifest.");
		}
	}

	/// <summary>
	/// Stored channel choice for one installation: ExplicitChannel is null or a normalized channel
	/// name, and StablePublished records that a stable listing was seen.
	/// </summary>
	internal sealed class SavedUpdateChannelPreferences
	{
		internal string ExplicitChannel;
		internal bool StablePublished;
	}

	/// <summary>
	/// Keeps Trial/Stable preferences outside AppData\Local\Programs so a
	/// same-folder upgrade or ARC6 Setup installation replaces the application
	/// without deleting the user's update-channel choice.
	/// </summary>
	internal static class UpdateChannelPreferences
	{
		/// <summary>
		/// The file name is the SHA-256 of the upper-cased full path without a trailing backslash,
		/// so "C:\Arc\" and "c:\arc" share one preferences file.
		/// </summary>
		internal static string SettingsPath(string installRoot)
		{
			using (SHA256 digest = SHA256.Create())
			{
				string identity = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(installRoot).TrimEnd('\\').ToUpperInvariant()))).Replace("-", "");
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AR-Cluster", "UpdatePreferences", identity + ".xml");
			}
		}
		internal static string Normalize(string value)
		{
			if (string.Equals(value, "stable", StringComparison.OrdinalIgnoreCase)) return "stable";
			if (string.Equals(value, "trial", StringComparison.OrdinalIgnoreCase)) return "trial";
			return null;
		}
		/// <summary>
		/// A saved explicit choice wins; otherwise stable is recommended only once StablePublished
		/// is set, and a null or empty record gives "trial".
		/// </summary>
		internal static string Recommended(SavedUpdateChannelPreferences saved)
		{
			string explicitChannel = saved == null ? null : Normalize(saved.ExplicitChannel);
			if (explicitChannel != null) return explicitChannel;
			return saved != null && saved.StablePublished ? "stable" : "trial";
		}
		/// <summary>
		/// Any missing, unreadable or malformed file gives an empty record, so callers always get
		/// an object and never an exception from the listed failure kinds.
		/// </summary>
		internal static SavedUpdateChannelPreferences Load(string path)
		{
			if (!File.Exists(path)) return new SavedUpdateChannelPreferences();
			try
			{
				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings
				{
					DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096
				})) document.Load(reader);
				XmlElement root = document.DocumentElement;
				// The layout must be exact: one schema attribute and two attribute-free children
				// in the order TryWrite produces.
				if (root == null || root.Name != "Arc6UpdatePreferences" || root.Attributes.Count != 1 ||
					root.GetAttribute("schema") != "1" || root.ChildNodes.Count != 2 ||
					root.ChildNodes[0].Name != "ExplicitChannel" || root.ChildNodes[1].Name != "StablePublished" ||
					root.ChildNodes[0].Attributes.Count != 0 || root.ChildNodes[1].Attributes.Count != 0)
					throw new InvalidDataException("Invalid update preferences.");
				string explicitChannel = root.ChildNodes[0].InnerText;
				// An empty channel means no explicit choice; any other text must normalize, so
				// "Trial" is accepted but "beta" invalidates the whole file.
				if (explicitChannel.Length != 0 && Normalize(explicitChannel) == null)
					throw new InvalidDataException("Invalid saved update channel.");
				bool stablePublished;
				if (!bool.TryParse(root.ChildNodes[1].InnerText, out stablePublished))
					throw new InvalidDataException("Invalid Stable publication state.");
				return new SavedUpdateChannelPreferences
				{
					ExplicitChannel = Normalize(explicitChannel), StablePublished = stablePublished
				};
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException ||
				ex is InvalidDataException || ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)
			{
				// Falling back to defaults discards both fields, so a damaged file reverts to the
				// recommendation rules.
				return new SavedUpdateChannelPreferences();
			}
		}
		/// <summary>
		/// Returns false for an unknown channel name or a failed write; the StablePublished flag
		/// from the existing file is kept.
		/// </summary>
		internal static bool SaveExplicit(string path, string selected)
		{
			selected = Normalize(selected);
			if (selected == null) return false;
			SavedUpdateChannelPreferences saved = Load(path);
			saved.ExplicitChannel = selected;
			return TryWrite(path, saved);
		}
		/// <summary>
		/// Returns true without writing when the flag is already set.
		/// </summary>
		internal static bool MarkStablePublished(string path)
		{
			SavedUpdateChannelPreferences saved = Load(path);
			if (saved.StablePublished) return true;
			saved.StablePublished = true;
			return TryWrite(path, saved);
		}
		/// <summary>
		/// Writes the whole record to a uniquely named temp file beside the target, then swaps it
		/// in, so a reader sees either the old file or the complete new one.
		/// </summary>
		private static bool TryWrite(string path, SavedUpdateChannelPreferences saved)
		{
			string temporary = null;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
				using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
				{
					writer.WriteStartElement("Arc6UpdatePreferences");
					writer.WriteAttributeString("schema", "1");
					writer.WriteElementString("ExplicitChannel", Normalize(saved.ExplicitChannel) ?? string.Empty);
					writer.WriteElementString("StablePublished", saved.StablePublished ? "true" : "false");
					writer.WriteEndElement();
				}
				// File.Replace needs an existing target, hence the Move branch for the first save.
				if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
				// Cleared on success so the finally block does not delete what is now the real
				// file.
				temporary = null;
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException ||
				ex is NotSupportedException || ex is System.Security.SecurityException)
			{
				return false;
			}
			finally
			{
				// Cleanup failures are ignored so they cannot hide the write result.
				if (temporary != null) { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
			}
		}
	}

	/// <summary>
	/// Release notes by version parsed from the history file; Since is the version the archive
	/// starts after.
	/// </summary>
	internal sealed class UpdateHistory
	{
		internal const int MaximumCharacters = 1048576;
		internal Version Since;
		internal readonly SortedDictionary<Version, string> Entries = new SortedDictionary<Version, string>();
		/// <summary>
		/// Parses history for one architecture; the root must carry exactly schema, architecture
		/// and since.
		/// </summary>
		internal static UpdateHistory Parse(Stream stream, string architecture)
		{
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumCharacters
			})) document.Load(reader);
			XmlElement root = document.DocumentElement;
			Version since;
			if (root == null || root.Name != "Arc6ReleaseHistory" || root.Attributes.Count != 3 || root.GetAttribute("schema") != "1" ||
				root.GetAttribute("architecture") != architecture || !TryVersion(root.GetAttribute("since"), out since))
				throw new InvalidDataException("Unsupported release history.");
			UpdateHistory history = new UpdateHistory { Since = since };
			foreach (XmlNode node in root.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.Comment) continue;
				XmlElement entry = node as XmlElement;
				Version version;
				// Each entry must be a Release element with only a version attribute that is newer
				// than since, unique, and within the first 1024 entries.
				if (entry == null || entry.Name != "Release" || entry.Attributes.Count != 1 ||
					!TryVersion(entry.GetAttribute("version"), out version) || version <= since || history.Entries.ContainsKey(version) ||
					history.Entries.Count >= 1024) throw new InvalidDataException("Invalid or duplicate history version.");
				foreach (XmlNode child in node.ChildNodes)
					if (child.NodeType != XmlNodeType.Text && child.NodeType != XmlNodeType.CDATA && child.NodeType != XmlNodeType.Whitespace)
						throw new InvalidDataException("Release notes must be plain text.");
				string releaseNotes = entry.InnerText.Trim();
				if (releaseNotes.Length == 0 || releaseNotes.Length > 32000) throw new InvalidDataException("Invalid history notes.");
				history.Entries.Add(version, releaseNotes);
			}
			// A history with no entries is treated as invalid, which LoadNotes turns into the
			// latest-notes fallback.
			if (history.Entries.Count == 0) throw new InvalidDataException("Empty release history.");
			return history;
		}
		private static bool TryVersion(string text, out Version version)
		{
			return Version.TryParse(text, out version) && version.Major == 6 && version.Minor == 6 && version.Build >= 0 &&
				version.Revision >= 0 && version.ToString() == text;
		}
		/// <summary>
		/// Builds text from the installed version up to the selected one, taking the selected
		/// release's notes from the manifest, not from the history.
		/// </summary>
		internal string Format(Version installed, UpdateRelease selected)
		{
			StringBuilder output = new StringBuilder();
			output.Append("Changes after ").Append(installed).Append(" through ").Append(selected.Version).Append(" (newest first)\r\n\r\n");
			// Marked partial when the archive starts after the installed version or lacks the
			// selected one.
			if (installed < Since || !Entries.ContainsKey(selected.Version))
				output.Append("Partial history: archived notes do not cover the entire requested range.\r\n\r\n");
			Append(output, selected.Version, selected.Notes);
			List<Version> versions = new List<Version>(Entries.Keys);
			versions.Reverse();
			foreach (Version version in versions)
				if (version > installed && version < selected.Version) Append(output, version, Entries[version]);
			return output.ToString();
		}
		private static void Append(StringBuilder output, Version version, string notes)
		{
			output.Append("Version ").Append(version).Append("\r\n").Append(notes.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n")).Append("\r\n\r\n");
		}
		internal static string LatestOnly(UpdateRelease selected)
		{
			return "Full release history is unavailable. Showing only version " + selected.Version + " notes; earlier changes may be missing.\r\n\r\n" + selected.Notes;
		}
		/// <summary>
		/// Uses the real Fetch; the overload below accepts any fetch delegate with the same shape.
		/// </summary>
		internal static string LoadNotes(UpdateRelease selected, Version installed, CancellationToken token)
		{
			return LoadNotes(selected, installed, token, UpdateDelivery.Fetch);
		}
		/// <summary>
		/// Never blocks an update on history: the listed failures produce LatestOnly, while a
		/// cancellation the caller requested is still thrown.
		/// </summary>
		internal static string LoadNotes(UpdateRelease selected, Version installed, CancellationToken token,
			Action<Uri, Stream, long, CancellationToken> fetch)
		{
			token.ThrowIfCancellationRequested();
			try
			{
				using (MemoryStream output = new MemoryStream())
				{
					Uri address = UpdateDelivery.ValidateUrl("https://update-source.example/updates/arc6/release-history-" + selected.Architecture + ".xml");
					// Historical bytes are useful but never authorize replacement;
					// a missing one-file history must not prevent installing a
					// separately verified update.
					fetch(address, output, MaximumCharacters, token);
					output.Position = 0;
					return Parse(output, selected.Architecture).Format(installed, selected);
				}
			}
			catch (OperationCanceledException) when (!token.IsCancellationRequested)
			{
				// A cancellation the caller did not request falls back to the
				// latest notes instead of failing the update.
				return LatestOnly(selected);
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is XmlException ||
				ex is UpdateChannelNotPublishedException || ex is HttpRequestException || ex is AuthenticationException)
			{
				// A failure caused by the caller's cancellation, such as an IOException from the
				// disposed stream, is raised as cancellation instead of returning fallback notes.
				token.ThrowIfCancellationRequested();
				return LatestOnly(selected);
			}
		}
	}
}

/*
 * Holds one parsed list for each feed URL and checks login addresses against them. Refresh
 * downloads each due feed into a temporary file and parses it, which rejects bad copies. It then
 * replaces the stored copy, whose file name comes from the URL, and only after that swaps the
 * in-memory list under gate. LoadStored fills the lists from those files at start-up. AdmitLogin
 * looks up each slot's list and applies the slot's exclusions. It reports every match to
 * SecurityAdmission and rejects the login if any decision disallows it. Lists and schedules are
 * keyed by URL, so slots that share a URL share one copy and one download time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// The six operator-managed HTTPS IP feeds of SecurityCfg. Each slot downloads its URL on its
    /// own interval; a copy is activated only after it validates and is kept on disk per URL, so
    /// a failed download keeps the last validated copy. New local Telnet logins are checked after
    /// callsign entry; a source in the slot's excluded networks bypasses that slot only.
    /// </summary>
    internal sealed class ManagedIpFeeds
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ManagedIpFeeds));
        /// <summary>
        /// 16 MiB, or 16,777,216 bytes, checked on the finished download file before parsing.
        /// </summary>
        private const long MaximumBytes = 16L * 1024 * 1024;
        /// <summary>
        /// Counts exact entries and ranges together; Parse checks the count after every added
        /// token, so the 1,000,001st entry fails the whole copy.
        /// </summary>
        private const int MaximumEntries = 1000000;
        private readonly object gate = new object();
        /// <summary>
        /// Download replaces entries while logins read them, so every access goes through gate. A
        /// FeedList is complete before it is stored and only Parse adds to it.
        /// </summary>
        private readonly Dictionary<string, FeedList> lists = new Dictionary<string, FeedList>(StringComparer.Ordinal);
        /// <summary>
        /// Next UTC time each URL may be downloaded; a URL with no entry is due at once.
        /// </summary>
        private readonly Dictionary<string, DateTime> nextDownload = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly string folder;
        /// <summary>
        /// Set to 1 with Interlocked.Exchange by the one Refresh that runs; overlapping calls see 1
        /// and return.
        /// </summary>
        private int refreshing;

        internal ManagedIpFeeds(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The array index fixes the feed number: slot i is shown as "Feed i+1" and keyed as "F" +
        /// (i+1).
        /// </summary>
        private static ManagedIpFeedSettings[] Slots(SecurityCfg cfg)
        {
            return new[] { cfg.IpFeed1, cfg.IpFeed2, cfg.IpFeed3, cfg.IpFeed4, cfg.IpFeed5, cfg.IpFeed6 };
        }

        private static SecurityMode Mode(ManagedIpFeedMode mode)
        {
            // Any value other than Enforce or Observe maps to Off.
            return mode == ManagedIpFeedMode.Enforce ? SecurityMode.Enforce : mode == ManagedIpFeedMode.Observe ? SecurityMode.Observe : SecurityMode.Off;
        }

        /// <summary>
        /// Returns false only when an enforcing feed lists the login's source address. Matches
        /// in Observe are recorded and allowed. A feed without a validated copy matches nothing.
        /// </summary>
        internal bool AdmitLogin(SecurityCfg cfg, SecurityAdmission admission, string call, string address)
        {
            // A null config or an address that does not normalize admits the login without any
            // check.
            var ip = SecurityAdmission.NormalizeIp(address);
            if (cfg == null || ip == null)
            {
                return true;
            }
            var slots = Slots(cfg);
            // The loop does not stop at the first rejecting slot, so every matching slot is still
            // recorded and logged.
            var allowed = true;
            for (var i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                if (slot == null || slot.Mode == ManagedIpFeedMode.Off || slot.Url.Length == 0)
                {
                    continue;
                }
                FeedList list;
                lock (gate)
                {
                    // Only the lookup needs the lock; Match runs outside it because a stored list
                    // is never changed.
                    lists.TryGetValue(slot.Url, out list);
                }
                var entry = list == null ? null : list.Match(ip);
                // An exclusion skips only this slot; other slots can still match the same address.
                if (entry == null || slot.MatchExclusion(ip) != null)
                {
                    continue;
                }
                var name = slot.ToString() == "Unassigned" ? "Feed " + (i + 1) : slot.ToString();
                var mode = Mode(slot.Mode);
                var decision = admission.Evidence(mode, "F" + (i + 1) + ":" + ip, "managed IP feed " + name,
                    System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency);
                decision.Evidence = "feed=" + name + "; entry=" + entry;
                admission.Record("Managed IP feed", mode, decision, call, "", "", ip, "local socket");
                if (decision.Log)
                {
                    Log.WarnFormat("Managed IP feed match: feed={0}, mode={1}, call={2}, ip={3}, entry={4}, action={5}.",
                        name, mode, call, ip, entry, decision.Allowed ? "observe" : "reject");
                }
                if (!decision.Allowed)
                {
                    allowed = false;
                }
            }
            return allowed;
        }

        /// <summary>
        /// Loads the stored validated copies of the configured URLs, so feeds apply at once after
        /// a restart. A copy that no longer validates is ignored.
        /// </summary>
        internal void LoadStored(SecurityCfg cfg)
        {
            if (cfg == null)
            {
                return;
            }
            // Unlike Refresh, this also loads slots set to Off, so turning such a slot on applies
            // its stored copy at once.
            foreach (var slot in Slots(cfg).Where(s => s != null && s.Url.Length > 0))
            {
                var path = StoredPath(slot.Url);
                try
                {
                    if (File.Exists(path))
                    {
                        // A stored copy that fails Parse goes to the catch and leaves the list for
                        // that URL as it was.
                        var list = FeedList.Parse(File.ReadAllText(path));
                        lock (gate) lists[slot.Url] = list;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Stored IP feed copy ignored for " + slot.Url + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Downloads every active feed whose interval has passed. Runs on one thread at a time;
        /// a call while a refresh is running returns at once.
        /// </summary>
        internal void Refresh(SecurityCfg cfg, DateTime utcNow)
        {
            if (cfg == null || Interlocked.Exchange(ref refreshing, 1) != 0)
            {
                return;
            }
            try
            {
                foreach (var slot in Slots(cfg).Where(s => s != null && s.Mode != ManagedIpFeedMode.Off && s.Url.Length > 0))
                {
                    DateTime due;
                    lock (gate)
                    {
                        // A feed whose time has not come is skipped. Otherwise the next time is
                        // set before downloading, so a failed download also waits a full interval;
                        // with 60 minutes, a failure at 10:00 is retried at 11:00.
                        if (nextDownload.TryGetValue(slot.Url, out due) && utcNow < due)
                        {
                            continue;
                        }
                        nextDownload[slot.Url] = utcNow.AddMinutes(slot.RefreshIntervalMinutes);
                    }
                    // Downloads run one after another on the calling thread.
                    Download(slot.Url);
                }
            }
            finally
            {
                Interlocked.Exchange(ref refreshing, 0);
            }
        }

        private void Download(string url)
        {
            var target = StoredPath(url);
            // The temporary name sits next to the target, so Replace or Move stays within one
            // folder; the GUID keeps runs from clashing.
            var candidate = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(folder);
                using (var client = new DatasetWebClient())
                {
                    client.DownloadFile(url, candidate);
                }
                if (new FileInfo(candidate).Length > MaximumBytes)
                {
                    throw new InvalidDataException("Feed exceeds " + MaximumBytes + " bytes.");
                }
                // Parsing before the swap keeps an invalid copy off the disk and out of memory;
                // any exception ends in the catch below.
                var list = FeedList.Parse(File.ReadAllText(candidate));
                if (File.Exists(target))
                {
                    File.Replace(candidate, target, null);
                }
                else
                {
                    File.Move(candidate, target);
                }
                // Memory is updated only after the file swap succeeds, so disk and memory hold the
                // same copy.
                lock (gate) lists[url] = list;
                Log.Info("IP feed refreshed: url=" + url + ", entries=" + list.Count + ".");
            }
            catch (Exception ex)
            {
                Log.Warn("IP feed download failed; the last validated copy stays active. url=" + url + ": " + ex.Message);
            }
            finally
            {
                // After a successful Replace or Move the temporary file no longer exists; the
                // delete only cleans up after failures.
                try { if (File.Exists(candidate)) File.Delete(candidate); }
                catch (Exception cleanup) { Log.Warn("IP feed candidate cleanup failed: " + cleanup.Message); }
            }
        }

        private string StoredPath(string url)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                // The first 16 bytes of SHA-256 over the URL become 32 lowercase hex digits plus
                // ".txt". Each URL maps to its own file, so a changed URL starts without a stored
                // copy.
                return Path.Combine(folder, string.Concat(hash.Take(16).Select(b => b.ToString("x2", CultureInfo.InvariantCulture))) + ".txt");
            }
        }

        /// <summary>
        /// Plain-text IPv4, IPv6 or CIDR entries, one or more per line; '#' and ';' start a
        /// comment. Exact addresses are hashed, ranges are scanned. A malformed entry rejects the
        /// whole copy, as does an empty one.
        /// </summary>
        private sealed class FeedList
        {
            /// <summary>
            /// Normalized address strings, compared without case so IPv6 hex digits match in either
            /// case.
            /// </summary>
            private readonly HashSet<string> exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each range holds the network bytes, the prefix length and the entry text returned on
            /// a match.
            /// </summary>
            private readonly List<Tuple<byte[], int, string>> ranges = new List<Tuple<byte[], int, string>>();

            internal int Count
            {
                get { return exact.Count + ranges.Count; }
            }

            internal static FeedList Parse(string text)
            {
                var list = new FeedList();
                foreach (var raw in text.Split('\n'))
                {
                    var line = raw;
                    var comment = line.IndexOfAny(new[] { '#', ';' });
                    if (comment >= 0)
                    {
                        line = line.Substring(0, comment);
                    }
                    // '\r' is a separator, so files with CRLF line ends parse the same as LF
                    // files.
                    foreach (var token in line.Split(new[] { ' ', '\t', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        list.Add(token);
                        if (list.Count > MaximumEntries)
                        {
                            throw new InvalidDataException("Feed has too many entries.");
                        }
                    }
                }
                if (list.Count == 0)
                {
                    throw new InvalidDataException("Feed holds no addresses.");
                }
                return list;
            }

            private void Add(string token)
            {
                var slash = token.IndexOf('/');
                // The address part goes through the same NormalizeIp as login addresses, so exact
                // entries match by plain string comparison.
                var address = SecurityAdmission.NormalizeIp(slash < 0 ? token : token.Substring(0, slash));
                IPAddress parsed;
                if (address == null || !IPAddress.TryParse(address, out parsed))
                {
                    throw new InvalidDataException("Invalid feed entry: " + (token.Length > 64 ? token.Substring(0, 64) : token));
                }
                var bytes = parsed.GetAddressBytes();
                int prefix;
                if (slash < 0)
                {
                    exact.Add(address);
                    return;
                }
                // NumberStyles.None rejects signs and spaces, and an empty prefix fails to parse.
                // A prefix over 32 bits for IPv4 or 128 bits for IPv6 is rejected.
                if (!int.TryParse(token.Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out prefix) || prefix > bytes.Length * 8)
                {
                    throw new InvalidDataException("Invalid feed prefix: " + (token.Length > 64 ? token.Substring(0, 64) : token));
                }
                if (prefix == bytes.Length * 8)
                {
                    exact.Add(address);
                }
                else
                {
                    ranges.Add(Tuple.Create(bytes, prefix, address + "/" + prefix.ToString(CultureInfo.InvariantCulture)));
                }
            }

            /// <summary>The matching entry as text, or null.</summary>
            internal string Match(string ip)
            {
                if (exact.Contains(ip))
                {
                    return ip;
                }
                IPAddress parsed;
                if (ranges.Count == 0 || !IPAddress.TryParse(ip, out parsed))
                {
                    return null;
                }
                var bytes = parsed.GetAddressBytes();
                foreach (var range in ranges)
                {
                    // Comparing byte lengths (4 or 16) keeps IPv4 ranges from matching IPv6
                    // addresses and the reverse.
                    if (range.Item1.Length == bytes.Length && InRange(range.Item1, range.Item2, bytes))
                    {
                        return range.Item3;
                    }
                }
                return null;
            }

            private static bool InRange(byte[] network, int prefix, byte[] address)
            {
                // Compares one byte per step and masks the last, partial byte. For /20, bytes 0
                // and 1 use 0xFF and byte 2 uses 0xFF << 4, cut to a byte as 0xF0. A /0 range
                // skips the loop and matches every address of its family.
                for (var bit = 0; bit < prefix; bit += 8)
                {
                    var bits = Math.Min(8, prefix - bit);
                    var mask = (byte)(0xFF << (8 - bits));
                    if ((network[bit / 8] & mask) != (address[bit / 8] & mask))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}

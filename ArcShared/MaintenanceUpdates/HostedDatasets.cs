using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ArcShared.ArcUtils;
using log4net;

namespace ArcShared.MaintenanceUpdates
{
    /// <summary>
    /// The reference datasets published beside the program, and the download, check and hash
    /// steps used when they are fetched.
    /// </summary>
    public static class HostedDatasets
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const long MaxBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Cache setting name (a CacheCfgManager property) to the published file name.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Files = new Dictionary<string, string>
        {
            { "BadWord", "BadWord-rules-1.dat" },
            { "BandMode", "BandMode.dat" },
            { "CallBlock", "CallBlock.dat" },
            { "ConnectBlock", "ConnectBlock.dat" },
            { "DxSpotBlock", "DxSpotBlock.dat" },
            { "IpLockout", "IpLockout.dat" },
            { "Foc", "FocMembers.dat" }
        };

        /// <summary>
        /// Downloads url to path through a staging file beside it; returns false, after logging,
        /// when the download fails. An existing file at path is only replaced on success.
        /// </summary>
        public static bool Download(string url, string path)
        {
            var staging = path + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using (var client = new DatasetWebClient()) client.DownloadFile(url, staging);
                if (File.Exists(path)) File.Delete(path);
                File.Move(staging, path);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Dataset download failed: " + url + " (" + ex.Message + ")");
                return false;
            }
            finally
            {
                try { if (File.Exists(staging)) File.Delete(staging); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Throws InvalidDataException when the downloaded file can't be the named dataset: empty,
        /// over 64 MiB, binary, or a web page instead of data. The most-wanted list must also
        /// read as a country list and the bad-word list as a policy.
        /// </summary>
        public static void Validate(string name, string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0) throw new InvalidDataException(name + " is empty.");
            if (info.Length > MaxBytes) throw new InvalidDataException(name + " is larger than 64 MiB.");
            var bytes = File.ReadAllBytes(path);
            if (Array.IndexOf(bytes, (byte)0) >= 0) throw new InvalidDataException(name + " is not a text file.");
            var head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (head.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(name + " is a web page, not a dataset.");
            if (string.Equals(name, "DxPubTop100.dat", StringComparison.OrdinalIgnoreCase)
                && Top100Data.ReadCountries(path).Count == 0)
                throw new InvalidDataException(name + " holds no countries.");
            if (name.StartsWith("BadWord", StringComparison.OrdinalIgnoreCase))
            {
                try { new BadWordPolicy(File.ReadAllLines(path)); }
                catch (ArgumentException ex) { throw new InvalidDataException(name + ": " + ex.Message); }
            }
        }

        /// <summary>SHA-256 of the bytes, lower-case hex.</summary>
        public static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }
    }
}

/*
 * Unpacks a zip archive into a destination folder, resolving each entry to a full path and
 * refusing any entry that would land outside that folder before writing it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ArcShared.ArcUtils
{
    public static class UnZipFiles
    {
        /// <summary>
        /// Extracts every file of the archive into destination, keeping folder structure and
        /// overwriting files of the same name. An entry whose path would leave destination is
        /// refused with InvalidDataException.
        /// </summary>
        public static void UnZip(string zipFile, string destination)
        {
            var root = Path.GetFullPath(destination);
            // The trailing separator keeps sibling folders out; without it root C:\Out would
            // accept C:\Out2\x.
            var prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? root : root + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            using (var archive = ZipFile.OpenRead(zipFile))
            {
                foreach (var entry in archive.Entries)
                {
                    // Leading slashes are trimmed so an entry such as "/x" is combined under root
                    // rather than replacing it.
                    var relative = entry.FullName.Replace('\\', '/').TrimStart('/');
                    var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // The test runs after GetFullPath, so ".." segments are already resolved.
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Archive entry leaves the destination folder: " + entry.FullName);
                    // An empty name or trailing slash marks a folder entry.
                    if (relative.Length == 0 || relative.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}

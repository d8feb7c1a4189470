/*
 * Builds and parses the command line for an elevated backup-migration run, which carries an
 * absolute archive path and a 64-digit hexadecimal hash, and reports whether the current Windows
 * identity is in the Administrators role. Arguments produces exactly the shape that TryRead
 * accepts: the option, the quoted full path and the upper-cased hash.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace ArcServer
{
    internal static class BackupMigrationElevation
    {
        internal const string Option = "--migrate-reviewed-backup";

        internal static bool IsAdministrator
        {
            get
            {
                // The identity is disposed as soon as the role check returns.
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        internal static string Arguments(string archive, string hash)
        {
            // The archive path is passed once and the reviewed hash follows.
            // Quoting rejects names with embedded quotes instead of passing a split path.
            var full = Path.GetFullPath(archive);
            if (full.IndexOf('"') >= 0 || !Regex.IsMatch(hash ?? string.Empty, "^[0-9A-Fa-f]{64}$"))
                throw new InvalidDataException("The reviewed migration request is invalid.");
            // For a relative path "x.zip" resolved under C:\b and a lower-case hash, the result is
            // the option, then "C:\b\x.zip" in quotes, then the same 64 digits in upper case.
            return Option + " \"" + full + "\" " + hash.ToUpperInvariant();
        }

        internal static bool TryRead(string[] arguments, out string archive, out string hash)
        {
            archive = null; hash = null; var index = Array.IndexOf(arguments, Option);
            if (index < 0) return false;
            // The option must sit at index 1 with exactly two values after it; a misplaced option
            // or any extra or bad value throws, so false is returned only when the option is
            // absent.
            if (index != 1 || arguments.Length != 4 || string.IsNullOrWhiteSpace(arguments[2]) ||
                !Path.IsPathRooted(arguments[2]) || arguments[2].IndexOf('"') >= 0 ||
                !Regex.IsMatch(arguments[3] ?? string.Empty, "^[0-9A-Fa-f]{64}$"))
                throw new InvalidDataException("The elevated migration command is invalid.");
            // The path is normalised and the hash upper-cased, so the outputs match what Arguments
            // produced.
            archive = Path.GetFullPath(arguments[2]);
            hash = arguments[3].ToUpperInvariant();
            return true;
        }
    }
}

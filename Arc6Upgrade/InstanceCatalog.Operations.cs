/*
 * Keeps the maintenance registration of server installations: a JSON record and recovery files in
 * a folder beside each installation, cached Setup and maintenance programs, shortcuts, and an
 * Installed Apps entry in the current user's registry. Register writes registration-pending.json
 * before it changes anything and deletes it last. Removal runs BeginRemoval first, then RemoveData
 * if data deletion was recorded, then RemovePrograms, and each step re-reads removal-pending.json
 * to confirm the recorded choice. RejectLinks guards record reads and writes and every copy, move
 * and deletion. Records are read through ReadJson with a size cap and written through WriteJson,
 * which swaps in a complete file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using ArcShared.ArcUtils;
using Microsoft.Win32;

namespace Arc6Upgrade
{
    /* ----------------
     * File: ARC6/Arc6Upgrade/InstanceCatalog.Operations.cs
     * Purpose: The shared registry of server instances. Each installation keeps its records in the
     * sibling folder "<installation>.ARC6-maintenance" (instance.json, registration-pending.json,
     * removal-pending.json, Setup\), and has one Installed Apps entry under the current user's
     * Uninstall key named "ARC6-<registration id>".
     * ---------------- */
    internal static class InstanceCatalog
    {
        /// <summary>
        /// Every access goes through Registry.CurrentUser, so entries created under this key are
        /// listed in Installed Apps only for the current account.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// An entry's subkey name is this prefix plus the registration id. RegisteredInstallations
        /// uses it both to filter subkeys and to match an entry to its record.
        /// </summary>
        private const string EntryPrefix = "ARC6-";
        /// <summary>
        /// 1 MiB cap on a JSON record on disk, also used as the serializer's MaxJsonLength in both
        /// directions, so an oversized file is refused before it is read into memory.
        /// </summary>
        private const int MaximumRecordLength = 1048576;
        /// <summary>
        /// Group SIDs that Permissions refuses as the operator, because a Modify rule for a group
        /// reaches more than one individual account.
        /// </summary>
        private static readonly string[] BroadPrincipals = { "S-1-1-0", "S-1-5-11", "S-1-5-32-545" };

        /// <summary>
        /// Selects the Windows-only steps (access lists, account SIDs, profile lookup, shell links,
        /// drive-letter paths) by the platform the runtime reports; on other platforms those steps
        /// are skipped or replaced.
        /// </summary>
        private static bool OnWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>
        /// Normalises a local installation path: rooted, full, without a trailing separator. On
        /// Windows only a drive-letter path below the drive root is accepted.
        /// </summary>
        internal static string LocalPath(string path)
        {
            // Blank and relative paths are refused before GetFullPath, so the result never depends
            // on the current directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new InvalidDataException("Select an absolute local installation directory.");
            // GetFullPath resolves "." and ".." segments, and trimming the backslash makes
            // "D:\Arc\" and "D:\Arc" the same key. The maintenance folder name and the
            // registration id both depend on this key.
            string full = Path.GetFullPath(path).TrimEnd('\\');
            if (OnWindows)
            {
                // Example: "C:\" trims to "C:" (length 2) and is refused, while "C:\Arc" passes. A
                // UNC path such as "\\host\share\Arc" fails the colon test at index 1, and any
                // colon after the drive part, as in an alternate stream name, is refused.
                if (full.Length < 4 || full[1] != ':' || full[2] != '\\' || full.Substring(3).Contains(":")) throw new InvalidDataException("Select a local directory below a drive root.");
            }
            else
            {
                // On other systems the separator is '/', which the first trim does not remove. "/"
                // becomes "" and is refused, and "/a" passes, so only the root itself is rejected.
                full = full.TrimEnd(Path.DirectorySeparatorChar);
                if (full.Length < 2) throw new InvalidDataException("Select a local directory below the file system root.");
            }
            return full;
        }

        /// <summary>
        /// The maintenance folder beside the installation; it survives removal of the program folder.
        /// </summary>
        internal static string Control(string installation)
        {
            // LocalPath runs first, so a trailing separator cannot put the folder inside the
            // installation: both "D:\Arc\" and "D:\Arc" give "D:\Arc.ARC6-maintenance".
            return LocalPath(installation) + ".ARC6-maintenance";
        }

        /// <summary>
        /// Refuses a reparse point (junction or symbolic link) on the path or any existing ancestor.
        /// Paths that do not exist yet pass.
        /// </summary>
        internal static void RejectLinks(string path)
        {
            // Walks from the full path up through each parent until GetDirectoryName returns null
            // at the root. Every existing entry on the way is tested, so a junction anywhere above
            // the target is refused, not only one at the target itself.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Linked installation or maintenance paths require review: " + current);
        }

        /// <summary>
        /// Joins a relative path to its root and refuses any result outside the root or through a link.
        /// </summary>
        internal static string OwnedPath(string root, string relative)
        {
            // A rooted second argument would make Path.Combine drop the root, so such a value is
            // refused before joining.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid owned path.");
            string full = Path.GetFullPath(root).TrimEnd('\\', Path.DirectorySeparatorChar);
            // Both slash styles become the platform separator, so a stored relative path resolves
            // the same on any system. GetFullPath then collapses "..".
            string result = Path.GetFullPath(Path.Combine(full, relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
            // The prefix is the root plus a separator. For root "C:\Arc", "..\Other" (giving
            // "C:\Other"), "..\Arc2\x" (giving "C:\Arc2\x") and "." (the root itself) are all
            // refused.
            if (!result.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The path leaves its owned folder: " + relative);
            // The prefix test is only textual, so the resolved path and its existing ancestors are
            // also checked for links, which could redirect it outside the root on disk.
            RejectLinks(result);
            return result;
        }

        /// <summary>
        /// Accepts instance.json only when CheckRecord finds format 1, a GUID id and this same
        /// installation path, so a record carried over from another folder throws. A missing file
        /// throws FileNotFoundException from ReadJson.
        /// </summary>
        internal static InstanceRecord Read(string installation)
        {
            string full = LocalPath(installation);
            InstanceRecord record = ReadJson<InstanceRecord>(Path.Combine(Control(full), "instance.json"));
            // A file that deserialises to null is treated as an unregistered instance.
            if (record == null) throw new InvalidDataException("This instance has no maintenance registration.");
            CheckRecord(record, full);
            return record;
        }

        /// <summary>
        /// The registration being written when a registration was interrupted, or null.
        /// </summary>
        internal static InstanceRecord PendingRegistration(string installation)
        {
            string full = LocalPath(installation);
            string path = Path.Combine(Control(full), "registration-pending.json");
            // No recovery file means no interrupted registration. A file that is present but
            // unreadable or mismatched throws instead of returning null, so callers that test for
            // null stop rather than proceed.
            if (!File.Exists(path)) return null;
            RegistrationRecovery recovery = ReadJson<RegistrationRecovery>(path);
            // Only format 1 with a Target is accepted; Previous is not checked here.
            if (recovery == null || recovery.Format != 1 || recovery.Target == null) throw new InvalidDataException("The registration recovery record is invalid.");
            CheckRecord(recovery.Target, full);
            return recovery.Target;
        }

        /// <summary>
        /// The removal recorded for this instance and not yet finished, or null.
        /// </summary>
        internal static RemovalIntent PendingRemoval(InstanceRecord record)
        {
            string path = Path.Combine(Control(record.Installation), "removal-pending.json");
            if (!File.Exists(path)) return null;
            RemovalIntent intent = ReadJson<RemovalIntent>(path);
            // The intent must name this record's id and installation. An intent written for an
            // earlier registration of the same folder under another id is refused, not applied.
            if (intent == null || intent.Format != 1 || !SameId(intent.Id, record.Id) || !string.Equals(intent.Installation, record.Installation, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The pending removal belongs to another registration.");
            return intent;
        }

        /// <summary>
        /// The live registrations found through their Installed Apps entries. Entries whose record
        /// cannot be read, or that the filter refuses, are skipped.
        /// </summary>
        internal static IEnumerable<InstanceRecord> RegisteredInstallations(Func<InstanceRecord, bool> eligible)
        {
            List<InstanceRecord> result = new List<InstanceRecord>();
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                // Without the Uninstall key there are no entries, and the empty list is returned.
                if (uninstall == null) return result;
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    // Only subkeys named with the prefix belong to this catalog; all other entries
                    // are ignored.
                    if (!name.StartsWith(EntryPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // The listed exception types skip only the current entry, so one broken
                    // registration does not hide the others. Any other exception type still
                    // propagates to the caller.
                    try
                    {
                        string installation;
                        using (RegistryKey entry = uninstall.OpenSubKey(name)) installation = entry == null ? null : entry.GetValue("InstallLocation") as string;
                        if (string.IsNullOrEmpty(installation)) continue;
                        InstanceRecord record = Read(installation);
                        // The entry name must equal the prefix plus the record's id. A stale entry
                        // whose folder now holds a record with another id is skipped, and so is a
                        // record already marked removed.
                        if (record.Removed || !SameId(EntryPrefix + record.Id, name)) continue;
                        // A null filter accepts every live record.
                        if (eligible == null || eligible(record)) result.Add(record);
                    }
                    catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException || e is FormatException || e is InvalidOperationException || e is System.Security.SecurityException)
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shortcut choices as "S,D,s,d": Start Menu and desktop (1 or 0), then their scopes (O for
        /// the operator, A for all users). A fresh start after removal uses the defaults.
        /// </summary>
        internal static string ShortcutDefaults(InstanceRecord record, bool fresh)
        {
            // Example: a record with CreateDesktop true, StartMenuScope "AllUsers" and
            // DesktopScope null gives "1,1,A,O". A fresh start, or no record, gives "1,0,O,O".
            if (fresh || record == null) return "1,0,O,O";
            // Any value of CreateStartMenu other than an explicit false counts as wanted. A scope
            // counts as shared only when it is exactly "AllUsers".
            return (record.CreateStartMenu != false ? "1" : "0") + "," + (record.CreateDesktop ? "1" : "0") + "," +
                (record.StartMenuScope == "AllUsers" ? "A" : "O") + "," + (record.DesktopScope == "AllUsers" ? "A" : "O");
        }

        /// <summary>
        /// A registration id derived from the server identity and the installation folder, so two
        /// installations of one identity get different Installed Apps entries.
        /// </summary>
        internal static string RegistrationId(string serverIdentityId, string installation)
        {
            // The identity is rewritten in canonical "D" form and the path upper-cased, so other
            // spellings of the same GUID or other casings of the folder give the same id. A
            // malformed identity throws in Guid.Parse.
            string material = Guid.Parse(serverIdentityId).ToString("D") + "|" + LocalPath(installation).ToUpperInvariant();
            byte[] bytes = new byte[16];
            // The first 16 of SHA-256's 32 bytes become the GUID. The same identity and folder
            // always give the same id, so registering again reuses the existing Installed Apps
            // entry.
            using (SHA256 sha = SHA256.Create()) Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(material)), bytes, 16);
            // Marks the value as a name-based GUID (version 5 layout, RFC 4122 variant).
            bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
            // Byte 7 is the high byte of the third group in .NET's byte-array constructor, so its
            // nibble shows as a leading 5 in that group. Byte 8 keeps binary 10 in its top bits,
            // so the fourth group starts with 8, 9, a or b.
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes).ToString("D");
        }

        /// <summary>
        /// Sets the folder's access: inheritance off, full control for SYSTEM and Administrators,
        /// read for Users and, when asked, Modify for the operator account.
        /// </summary>
        internal static void Permissions(string directory, string operatorSid, bool operatorModify)
        {
            // Links are refused first, so the access list cannot be applied through a junction to
            // another folder.
            RejectLinks(directory);
            // A missing folder throws instead of being created, so callers must create it before
            // setting access.
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
            // No Windows access lists or account SIDs exist here; the folder keeps the file system's own mode.
            if (!OnWindows) return;
            // Writable data needs a named operator. When operatorModify is false the SID argument
            // is ignored, which is how Register passes null.
            if (operatorModify && string.IsNullOrEmpty(operatorSid)) throw new ArgumentException("An operator account is required for writable instance data.");
            // These inheritance flags make every rule apply to the files and subfolders created
            // below the folder.
            const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            DirectorySecurity security = new DirectorySecurity();
            // Turns protection on and discards inherited rules, so after the call the folder holds
            // only the rules added below.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-18"), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-544"), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            if (operatorModify)
            {
                SecurityIdentifier sid = new SecurityIdentifier(operatorSid);
                // SYSTEM and Administrators already have full control, and the listed groups would
                // extend Modify to many accounts, so each is refused as the operator. A malformed
                // SID string has already thrown in the constructor.
                if (Array.IndexOf(BroadPrincipals, sid.Value) >= 0 || sid.Value == "S-1-5-18" || sid.Value == "S-1-5-32-544") throw new ArgumentException("Choose the individual Windows account that will run this node.");
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Modify, inherit, PropagationFlags.None, AccessControlType.Allow));
            }
            // Replaces the folder's whole access list in one call.
            Directory.SetAccessControl(directory, security);
        }

        /// <summary>
        /// Copies one payload file to a new destination, hashing the bytes written; a mismatch
        /// deletes the copy and throws.
        /// </summary>
        internal static void CopyVerifiedPayload(string source, string destination, string sha256)
        {
            // Both ends are checked for links before any byte is copied.
            RejectLinks(source); RejectLinks(destination);
            string actual;
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // CreateNew never overwrites; a copy that fails part-way is deleted.
                FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // The destination is opened before this try. If CreateNew fails because the file
                // exists, that existing file is left alone; only a copy this call created is
                // deleted on failure.
                try
                {
                    using (output)
                    {
                        byte[] buffer = new byte[65536]; int read;
                        // Each block is fed to the hash and written out in the same order, so the
                        // digest covers exactly the copied bytes without a second read of the
                        // source.
                        while ((read = input.Read(buffer, 0, buffer.Length)) != 0) { sha.TransformBlock(buffer, 0, read, null, 0); output.Write(buffer, 0, read); }
                        // An empty final block completes the hash so that sha.Hash can be read.
                        sha.TransformFinalBlock(buffer, 0, 0);
                        // Flush(true) pushes the bytes to disk before the digest is compared.
                        output.Flush(true);
                    }
                }
                catch { File.Delete(destination); throw; }
                // The digest becomes 64 uppercase hex characters without dashes. The comparison
                // below ignores case, so a lowercase expected digest also matches.
                actual = BitConverter.ToString(sha.Hash).Replace("-", "");
            }
            // A null or empty expected digest can never equal the 64-character hex string, so it
            // fails verification and the copy is deleted.
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(destination);
                throw new InvalidDataException("Payload verification failed: " + source);
            }
        }

        /// <summary>
        /// Publishes staged program and data folders under their final names, data first. Both
        /// staging folders must carry the binding written for this migration id; a failed program
        /// move puts the data back into staging.
        /// </summary>
        internal static void PublishCleanDirectories(string staging, string target, string dataStaging, string dataFinal, string migrationId)
        {
            // A malformed migration id throws FormatException before any check or move.
            Guid id = Guid.Parse(migrationId);
            // The program staging folder must hold the data binding and the data staging folder
            // the owner file, each naming this migration id. Folders staged by another attempt are
            // refused.
            CheckBinding(Path.Combine(staging, ServerDataBinding.BindingFileName), "Arc6DataBinding", id);
            CheckBinding(Path.Combine(dataStaging, ServerDataBinding.OwnerFileName), "Arc6DataOwner", id);
            RejectLinks(staging); RejectLinks(target); RejectLinks(dataStaging); RejectLinks(dataFinal);
            // && binds tighter than ||, so the target fails if it is a file or a folder with any
            // entry. An absent or empty folder passes.
            if (File.Exists(target) || Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length != 0) throw new IOException("The installation directory is no longer empty; clean installation refused.");
            // Unlike the target, the data destination must not exist at all, not even as an empty
            // folder.
            if (File.Exists(dataFinal) || Directory.Exists(dataFinal)) throw new IOException("Another instance published its data; clean installation refused.");
            string parent = Path.GetDirectoryName(dataFinal);
            if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
            // Data goes first; a failure here leaves both staged folders untouched.
            Directory.Move(dataStaging, dataFinal);
            try
            {
                // Directory.Move needs the destination absent; an empty selected folder is removed.
                if (Directory.Exists(target)) Directory.Delete(target, false);
                // Directory.Move throws IOException when source and destination are on different
                // volumes, which sends control to the rollback below.
                Directory.Move(staging, target);
            }
            catch
            {
                // Moves the data back so a retry finds both folders staged again, then rethrows
                // the original exception.
                Directory.Move(dataFinal, dataStaging);
                throw;
            }
        }

        /// <summary>
        /// Fills the operator's profile, Start Menu and desktop folders; with no operator recorded
        /// the current account becomes the operator.
        /// </summary>
        internal static void CaptureOperatorFolders(InstanceRecord record)
        {
            if (!OnWindows)
            {
                // Only the current account's own folders can be found here.
                record.ShortcutProfileRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                record.OperatorPrograms = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                record.OperatorDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Only the profile folder must be found here. An empty Programs or Desktop value
                // is stored as it is.
                if (string.IsNullOrEmpty(record.ShortcutProfileRoot)) throw new IOException("The operator profile folder was not found.");
                return;
            }
            // When no operator is recorded, the account running this code becomes the operator,
            // and the record is changed in place.
            if (string.IsNullOrEmpty(record.OperatorSid)) record.OperatorSid = WindowsIdentity.GetCurrent().User.Value;
            SecurityIdentifier sid = new SecurityIdentifier(record.OperatorSid);
            string profile;
            // The profile path comes from the machine's ProfileList entry for the SID, which
            // exists only once the account has a local profile.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid.Value))
                profile = key == null ? null : Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue("ProfileImagePath")));
            if (string.IsNullOrEmpty(profile) || !Path.IsPathRooted(profile)) throw new IOException("The operator account has no local profile yet. Sign in with it once, then run Setup again.");
            // The profile itself is checked for links because both shortcut folders are built
            // inside it.
            RejectLinks(profile);
            record.ShortcutProfileRoot = profile;
            // The Start Menu Programs folder is taken at its standard place inside the profile
            // rather than looked up for that account.
            record.OperatorPrograms = Path.Combine(profile, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs");
            record.OperatorDesktop = Path.Combine(profile, "Desktop");
        }

        /// <summary>
        /// The account name for a SID; with no SID, the current account.
        /// </summary>
        internal static string OperatorName(string sid)
        {
            // On other platforms the current user name is returned whatever SID is passed.
            if (!OnWindows) return Environment.UserName;
            if (string.IsNullOrEmpty(sid)) return WindowsIdentity.GetCurrent().Name;
            // A SID with no account, such as one of a deleted account, is returned as the SID
            // string. A malformed SID string still throws ArgumentException.
            try { return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; }
            catch (IdentityNotMappedException) { return sid; }
        }

        /// <summary>
        /// Writes the registration: cached Setup and maintenance program, instance.json, the
        /// Installed Apps entry and the chosen shortcuts. The record being replaced is kept in
        /// registration-pending.json until every step has finished.
        /// </summary>
        internal static void Register(InstanceRecord record, string maintenanceProgram, string installer)
        {
            string installation = LocalPath(record.Installation);
            // Both values are parsed only so that malformed input throws; the results are
            // discarded.
            Guid.Parse(record.Id); Version.Parse(record.Version);
            // The record must already hold the normalised path, compared ordinally. A path with a
            // trailing separator or unresolved ".." is refused rather than rewritten.
            if (record.Format != 1 || !string.Equals(installation, record.Installation, StringComparison.Ordinal)) throw new InvalidDataException("The registration record is invalid.");
            string control = Control(installation), setup = Path.Combine(control, "Setup");
            RejectLinks(control);
            Directory.CreateDirectory(control);
            // The maintenance folder gets the locked-down access list without an operator Modify
            // rule, applied again on every registration.
            Permissions(control, null, false);
            string file = Path.Combine(control, "instance.json"), pending = Path.Combine(control, "registration-pending.json");
            // Any existing record is read before anything changes, so its shortcuts and entry can
            // be removed and it can be stored as Previous.
            InstanceRecord previous = File.Exists(file) ? Read(installation) : null;
            InstanceRecord recovering = PendingRegistration(installation);
            // Only an interrupted registration with the same id may be resumed. A pending record
            // for another id blocks this one until it is finished.
            if (recovering != null && !SameId(recovering.Id, record.Id)) throw new InvalidDataException("Another registration is being recovered for this installation.");
            // When resuming, the recovery file from the interrupted attempt stays as it is until
            // the rewrite below. Otherwise it is written before any program is copied or any
            // shortcut or entry changes.
            if (recovering == null) WriteJson(pending, new RegistrationRecovery { Format = 1, Target = record, Previous = previous });
            Directory.CreateDirectory(setup);
            string cachedSetup = Path.Combine(setup, "ARC6-Setup.exe");
            // CopyProgram overwrites existing copies and skips the copy when the source already is
            // the cached file.
            CopyProgram(installer, cachedSetup);
            string maintenance = Path.Combine(setup, "ARC6-Instance-Maintenance.exe");
            CopyProgram(maintenanceProgram, maintenance);
            // Sign-in startup runs the launcher kept in this folder (SignInStartup.LauncherPath).
            string launcher = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(maintenanceProgram)), "ARC6-SignIn-Launcher.exe");
            // The launcher is optional and is copied only when it sits beside the maintenance
            // program.
            if (File.Exists(launcher)) CopyProgram(launcher, Path.Combine(setup, "ARC6-SignIn-Launcher.exe"));
            // The hash of the cached copy is stored, so DataMoveSetup can later refuse a Setup
            // file that changed after registration.
            record.InstallerHash = Hash(cachedSetup);
            record.NativeMaintenance = true;
            record.Removed = false;
            // Old shortcuts are removed before new ones are made, because their file names contain
            // the call, which may have changed.
            if (previous != null) RemoveShortcuts(previous);
            CreateShortcuts(record);
            // Rewritten so the recovery target carries the hash and shortcut paths just filled in,
            // before instance.json is replaced.
            WriteJson(pending, new RegistrationRecovery { Format = 1, Target = record, Previous = previous });
            WriteJson(file, record);
            // When the id changed, as after ReconcileImportedIdentity, the old Installed Apps
            // entry is deleted before the new one is created, so the folder is not listed twice.
            if (previous != null && !SameId(previous.Id, record.Id)) RemoveEntry(previous.Id);
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallKey + @"\" + EntryPrefix + record.Id))
            {
                // The quoted maintenance executable; Installed Apps runs it with --manage or
                // --remove, followed by the quoted installation folder.
                string command = "\"" + maintenance + "\" ";
                entry.SetValue("DisplayName", "AR-Cluster " + record.Call);
                entry.SetValue("DisplayVersion", record.Version);
                entry.SetValue("DisplayIcon", Path.Combine(installation, "ArcServer.exe"));
                entry.SetValue("InstallLocation", installation);
                entry.SetValue("ModifyPath", command + "--manage \"" + installation + "\"");
                entry.SetValue("UninstallString", command + "--remove \"" + installation + "\"");
                // A NoRepair DWORD of 1 hides the Repair action for this entry in Installed Apps.
                entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // AssertRegistrationOwner reads InstanceControl back to confirm that the entry
                // still points at this maintenance folder.
                entry.SetValue("InstanceControl", control);
            }
            // Deleting the recovery file last marks the registration complete. While the file
            // exists, PendingRegistration reports it, and data moves and version synchronisation
            // are refused.
            File.Delete(pending);
        }

        /// <summary>
        /// The live registration with this id, for a data move; refused while other maintenance is
        /// pending or when the installing Setup could not move data.
        /// </summary>
        internal static InstanceRecord ReadDataMoveRegistration(string installation, string registrationId)
        {
            InstanceRecord record = Read(installation);
            // Ids are compared without regard to case.
            if (!SameId(record.Id, registrationId)) throw new InvalidDataException("The selected registration differs from this installation's registration.");
            // A removed record, an unfinished removal or an unfinished registration each block a
            // data move.
            if (record.Removed || PendingRemoval(record) != null || PendingRegistration(record.Installation) != null) throw new InvalidDataException("Finish the pending maintenance of this instance before moving its data.");
            if (!record.SupportsDataMove) throw new InvalidDataException("Update / Repair this instance with the current Setup before moving its data.");
            return record;
        }

        /// <summary>
        /// The cached Setup that moves this instance's data, checked against its recorded hash and
        /// the installed version.
        /// </summary>
        internal static string DataMoveSetup(InstanceRecord record)
        {
            // The path is fixed inside the maintenance folder, where Register cached Setup.
            string setup = Path.Combine(Control(record.Installation), "Setup", "ARC6-Setup.exe");
            RejectLinks(setup);
            if (!File.Exists(setup)) throw new FileNotFoundException("The cached Setup is missing. Download the current standalone Setup.", setup);
            // The file version is checked before the hash, so an older Setup gets the download
            // hint first.
            if (!CachedSetupCanRepair(FileVersionInfo.GetVersionInfo(setup).FileVersion, record.Version)) throw new InvalidOperationException("The cached Setup is older than the installed server. Download the current standalone Setup.");
            // Both values are uppercase hex produced by Hash, so an ordinal comparison is enough.
            // A record with no InstallerHash never matches.
            if (!string.Equals(Hash(setup), record.InstallerHash, StringComparison.Ordinal)) throw new InvalidDataException("Cached Setup changed. Download a fresh installer.");
            return setup;
        }

        /// <summary>
        /// True when the cached Setup's version is at least the installed version.
        /// </summary>
        internal static bool CachedSetupCanRepair(string setupVersion, string installedVersion)
        {
            Version setup, installed;
            return Version.TryParse((setupVersion ?? "").Trim(), out setup) && Version.TryParse((installedVersion ?? "").Trim(), out installed) && setup >= installed;
        }

        /// <summary>
        /// Refuses changes unless this record still owns its Installed Apps entry and its
        /// maintenance folder.
        /// </summary>
        internal static void AssertRegistrationOwner(InstanceRecord record)
        {
            // The stored record is read fresh, so a record object held from before a
            // re-registration is detected.
            InstanceRecord stored = Read(record.Installation);
            // Register sets NativeMaintenance; a stored record without it counts as replaced.
            if (!SameId(stored.Id, record.Id) || !stored.NativeMaintenance) throw new InvalidOperationException("This maintenance registration was replaced; reopen maintenance from Installed Apps.");
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(UninstallKey + @"\" + EntryPrefix + record.Id))
            {
                // Both the install location and the maintenance folder that Register wrote must
                // still match, compared without case.
                if (entry == null || !string.Equals(entry.GetValue("InstallLocation") as string, stored.Installation, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(entry.GetValue("InstanceControl") as string, Control(stored.Installation), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The Installed Apps entry does not belong to this instance.");
            }
        }

        /// <summary>
        /// Records the removal and its data choice before anything is deleted; a removal already
        /// recorded keeps its original choice.
        /// </summary>
        internal static void BeginRemoval(InstanceRecord record, bool deleteData, Action<string> progress)
        {
            // Data deletion needs a StorageId, because RemoveData rebuilds and checks the data
            // path from it.
            if (deleteData && string.IsNullOrEmpty(record.StorageId)) throw new InvalidOperationException("Only verified ProgramData storage can be deleted with the program.");
            RemovalIntent existing = PendingRemoval(record);
            if (existing != null)
            {
                // A resumed removal must repeat its first data choice, so the recorded intent and
                // the actions taken stay in step.
                if (existing.DeleteData != deleteData) throw new InvalidOperationException("The interrupted removal was started with another data choice.");
                Report(progress, "Resuming the recorded removal.");
                return;
            }
            // DataRoot is captured into the intent now. WriteJson makes the intent file either
            // absent or complete.
            WriteJson(Path.Combine(Control(record.Installation), "removal-pending.json"), new RemovalIntent { Format = 1, Id = record.Id, Installation = record.Installation, DataRoot = record.DataRoot, DeleteData = deleteData });
            Report(progress, "Removal recorded.");
        }

        /// <summary>
        /// Deletes the instance's verified ProgramData folder. A folder already gone counts as done.
        /// </summary>
        internal static void RemoveData(InstanceRecord record, Action<string> progress)
        {
            // The intent is re-read from disk, so data is deleted only when the recorded choice
            // asked for it, not merely the caller.
            RemovalIntent intent = PendingRemoval(record);
            if (intent == null || !intent.DeleteData) throw new InvalidOperationException("Data deletion was not recorded for this removal.");
            // Example: StorageId "n1" gives "<ProgramData root>\AR-Cluster\Instances\n1", and
            // DataRoot must equal that full path, ignoring case.
            string expected = Path.Combine(ServerDataPaths.DefaultProgramDataRoot(), "AR-Cluster", "Instances", record.StorageId ?? "");
            // Separators, dots and colons are refused in StorageId, so it names exactly one folder
            // under Instances and cannot climb out with "..".
            if (string.IsNullOrEmpty(record.StorageId) || record.StorageId.IndexOfAny(new[] { '\\', '/', '.', ':' }) >= 0 || !string.Equals(Path.GetFullPath(expected), record.DataRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The data folder is outside this instance's owned ProgramData folder.");
            RejectLinks(record.DataRoot);
            // A folder already gone counts as done, so a resumed removal that had deleted it
            // carries on.
            if (!Directory.Exists(record.DataRoot)) { Report(progress, "Data folder already removed."); return; }
            string ownerFile = Path.Combine(record.DataRoot, ServerDataBinding.OwnerFileName);
            // Without an owner file the path check alone decides; an owner file, when present,
            // must name this StorageId and migration.
            if (File.Exists(ownerFile))
            {
                XmlDocument owner = new XmlDocument { XmlResolver = null };
                // DTD processing and external resolution are off and the document is capped at
                // 8192 characters, so loading reads only this local file.
                using (XmlReader reader = XmlReader.Create(ownerFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 })) owner.Load(reader);
                Guid migration;
                // The migration GUID is reformatted into lowercase "D" form before the ordinal
                // comparison with StorageOwner.
                if (owner.DocumentElement == null || owner.DocumentElement.GetAttribute("instanceId") != record.StorageId || !Guid.TryParse(owner.DocumentElement.GetAttribute("migrationId"), out migration) || migration.ToString("D") != record.StorageOwner)
                    throw new InvalidDataException("The data folder belongs to another instance.");
            }
            // Links inside the tree are refused before anything is deleted, so deletion never leaves it.
            Stack<string> pending = new Stack<string>(); pending.Push(record.DataRoot);
            // Depth-first walk over the whole tree with an explicit stack; any reparse point
            // throws before the first deletion.
            while (pending.Count != 0)
                foreach (string entry in Directory.GetFileSystemEntries(pending.Pop()))
                {
                    if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The data folder contains a link; review it before deleting.");
                    if (Directory.Exists(entry)) pending.Push(entry);
                }
            Report(progress, "Deleting " + record.DataRoot);
            // Recursive delete of the tree that was just checked.
            Directory.Delete(record.DataRoot, true);
        }

        /// <summary>
        /// Deletes the registered program files, empty program folders, shortcuts and the Installed
        /// Apps entry, and marks the record removed. Other files in the folder are kept.
        /// </summary>
        internal static void RemovePrograms(InstanceRecord record)
        {
            // The removal intent must already be on disk, so an interrupted removal can be resumed
            // from it.
            if (PendingRemoval(record) == null) throw new InvalidOperationException("Record the removal before deleting program files.");
            string installation = LocalPath(record.Installation);
            RejectLinks(installation);
            // Only files named in ProgramFiles are deleted, each resolved through OwnedPath so no
            // entry reaches outside the installation. A null list deletes nothing.
            foreach (string relative in record.ProgramFiles ?? new string[0])
            {
                string path = OwnedPath(installation, relative);
                if (File.Exists(path)) File.Delete(path);
            }
            if (Directory.Exists(installation))
            {
                List<string> directories = new List<string>(Directory.GetDirectories(installation, "*", SearchOption.AllDirectories));
                // Longest paths come first. A subfolder's path is always longer than its parent's,
                // so children are tried before their parents and can empty them.
                directories.Sort((a, b) => b.Length.CompareTo(a.Length));
                // The installation folder is tried last and goes only if everything inside it
                // went.
                directories.Add(installation);
                foreach (string directory in directories)
                {
                    RejectLinks(directory);
                    // Non-recursive delete of empty folders only; a folder still holding kept
                    // files stays.
                    if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory, false);
                }
            }
            RemoveShortcuts(record);
            RemoveEntry(record.Id);
            // The stored record is re-read and only Removed changes, so any field on disk that the
            // caller's copy lacks is kept.
            InstanceRecord stored = Read(installation);
            stored.Removed = true;
            WriteJson(Path.Combine(Control(installation), "instance.json"), stored);
            // The caller's object is marked too, so it matches what was written.
            record.Removed = true;
        }

        /// <summary>
        /// After program files were restored from a restore point, records the version of the
        /// ArcServer.exe now installed.
        /// </summary>
        internal static void SynchronizeRestoredVersion(string installation)
        {
            string full = LocalPath(installation);
            InstanceRecord record = Read(full);
            // A restore is not synchronised while a removal or registration is unfinished, since
            // either would rewrite instance.json.
            if (record.Removed || PendingRemoval(record) != null || PendingRegistration(full) != null) throw new InvalidOperationException("Finish the pending maintenance of this instance first.");
            string executable = Path.Combine(full, "ArcServer.exe");
            RejectLinks(executable);
            // Reads the name from the file's metadata without loading it. A file that is not a
            // managed assembly throws BadImageFormatException.
            AssemblyName assembly = AssemblyName.GetAssemblyName(executable);
            if (!string.Equals(assembly.Name, "ArcServer", StringComparison.OrdinalIgnoreCase) || assembly.Version == null) throw new InvalidDataException("The restored executable is not ArcServer.");
            // The recorded version comes from the assembly version, not the file version.
            record.Version = assembly.Version.ToString();
            WriteJson(Path.Combine(Control(full), "instance.json"), record);
            // The entry is opened writable and updated only if it exists. A missing entry leaves
            // only the record changed.
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(UninstallKey + @"\" + EntryPrefix + record.Id, true))
                if (entry != null) entry.SetValue("DisplayVersion", record.Version);
        }

        /// <summary>
        /// After a migration import replaced the node identity, re-registers this installation
        /// under the imported call and identity, which the saved configuration must already carry.
        /// </summary>
        internal static void ReconcileImportedIdentity(string installation, string call, string identityId, string maintenanceProgram)
        {
            string full = LocalPath(installation);
            // The validated call, not the raw argument, is compared with the saved identity.
            string validCall = ServerIdentity.ValidateCall(call);
            Guid id = Guid.Parse(identityId);
            InstanceRecord record = Read(full);
            if (record.Removed || PendingRemoval(record) != null) throw new InvalidOperationException("Finish the pending maintenance of this instance first.");
            // The saved configuration is found through the installation's data binding under the
            // default ProgramData root.
            ServerDataPaths paths = ServerDataBinding.ResolveInstallation(full, ServerDataPaths.DefaultProgramDataRoot());
            ServerIdentity identity = ServerIdentityStore.Read(Path.Combine(paths.ConfigRoot, "ArcServerCfg.xml"));
            // Both the identity GUID and the call, ignoring case, must match what the import
            // saved; otherwise nothing is re-registered.
            if (identity == null || identity.Id != id || !string.Equals(identity.Call, validCall, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The saved configuration does not carry the imported identity.");
            // The record is read straight from the file rather than through Read, then given the
            // new identity, call and id; Register validates it.
            InstanceRecord updated = ReadJson<InstanceRecord>(Path.Combine(Control(full), "instance.json"));
            updated.ServerIdentityId = id.ToString("D");
            updated.Call = identity.Call;
            // When the identity changed the derived id changes too, so Register deletes the old
            // Installed Apps entry and creates one under the new id.
            updated.Id = RegistrationId(updated.ServerIdentityId, full);
            string setup = Path.Combine(Control(full), "Setup", "ARC6-Setup.exe");
            // The cached Setup is passed as the installer, so CopyProgram sees the same file and
            // skips copying it.
            Register(updated, maintenanceProgram, setup);
        }

        private static void CheckRecord(InstanceRecord record, string installation)
        {
            Guid id;
            // The installation is compared ignoring case, unlike the ordinal check in Register.
            if (record.Format != 1 || !Guid.TryParse(record.Id, out id) || !string.Equals(record.Installation, installation, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The maintenance registration belongs to another installation.");
        }

        private static void CheckBinding(string file, string element, Guid migrationId)
        {
            RejectLinks(file);
            XmlDocument document = new XmlDocument { XmlResolver = null };
            // Same restricted XML loading as the owner check in RemoveData: no DTD, no resolver,
            // at most 8192 characters.
            using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 })) document.Load(reader);
            Guid stored;
            // The root element must have the expected name, so a binding file cannot stand in for
            // an owner file, or the reverse.
            if (document.DocumentElement == null || document.DocumentElement.Name != element || !Guid.TryParse(document.DocumentElement.GetAttribute("migrationId"), out stored) || stored != migrationId)
                throw new InvalidDataException("The staged " + element + " does not belong to this installation.");
        }

        /// <summary>
        /// Ids are GUID strings that may differ only in letter case.
        /// </summary>
        private static bool SameId(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// A null progress callback is allowed and simply reports nothing.
        /// </summary>
        private static void Report(Action<string> progress, string text) { if (progress != null) progress(text); }

        private static string Hash(string path)
        {
            using (FileStream input = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }

        /// <summary>
        /// Copies a program into the maintenance folder unless it already runs from there; the
        /// assemblies beside a maintenance program go with it.
        /// </summary>
        private static void CopyProgram(string source, string destination)
        {
            string from = Path.GetFullPath(source);
            RejectLinks(from); RejectLinks(destination);
            if (!File.Exists(from)) throw new FileNotFoundException("A maintenance program is missing.", from);
            // Returns when source and destination are the same file, as when the program already
            // runs from the Setup folder or the cached Setup is registered again, so a file is
            // never copied onto itself.
            if (string.Equals(from, Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)) return;
            File.Copy(from, destination, true);
            // A .config file beside the program goes with it.
            if (File.Exists(from + ".config")) File.Copy(from + ".config", destination + ".config", true);
            // Only for the maintenance program, every DLL in its folder is copied into the Setup
            // folder, overwriting older copies.
            if (destination.EndsWith("ARC6-Instance-Maintenance.exe", StringComparison.OrdinalIgnoreCase))
                foreach (string library in Directory.GetFiles(Path.GetDirectoryName(from), "*.dll"))
                    File.Copy(library, Path.Combine(Path.GetDirectoryName(destination), Path.GetFileName(library)), true);
        }

        private static void RemoveEntry(string id)
        {
            // Opened writable. DeleteSubKeyTree with false ignores a missing entry, so repeating a
            // removal does not throw.
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                if (uninstall != null) uninstall.DeleteSubKeyTree(EntryPrefix + id, false);
        }

        private static string ShortcutFolder(InstanceRecord record, bool desktop)
        {
            // Only the exact string "AllUsers" selects the shared folder; any other value means
            // the operator's own folder.
            bool allUsers = (desktop ? record.DesktopScope : record.StartMenuScope) == "AllUsers";
            if (allUsers) return Environment.GetFolderPath(desktop ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.CommonPrograms);
            // Operator folders are captured lazily, the first time one is needed while empty.
            if (string.IsNullOrEmpty(desktop ? record.OperatorDesktop : record.OperatorPrograms)) CaptureOperatorFolders(record);
            return desktop ? record.OperatorDesktop : record.OperatorPrograms;
        }

        private static void CreateShortcuts(InstanceRecord record)
        {
            // The link name is built from the call, so after a call change the old link is found
            // only through the previous record's stored path.
            record.Shortcut = record.CreateStartMenu != false ? Path.Combine(ShortcutFolder(record, false), "AR-Cluster " + record.Call + ".lnk") : null;
            record.DesktopShortcut = record.CreateDesktop ? Path.Combine(ShortcutFolder(record, true), "AR-Cluster " + record.Call + ".lnk") : null;
            // Shell links are written through the Windows Script Host, which only Windows has.
            if (!OnWindows) { record.Shortcut = record.DesktopShortcut = null; return; }
            // Each link gets its own WScript.Shell COM object through late binding.
            // GetTypeFromProgID with true throws when the ProgID is not registered.
            foreach (string link in new[] { record.Shortcut, record.DesktopShortcut })
            {
                if (link == null) continue;
                RejectLinks(link); Directory.CreateDirectory(Path.GetDirectoryName(link));
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                try
                {
                    object shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                    shortcut.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { Path.Combine(record.Installation, "ArcServer.exe") });
                    shortcut.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { record.Installation });
                    shortcut.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "AR-Cluster " + record.Call });
                    // Save writes the .lnk, whose target and working directory are the
                    // installation's ArcServer.exe and folder.
                    shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
                }
                finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); }
            }
        }

        private static void RemoveShortcuts(InstanceRecord record)
        {
            foreach (string link in new[] { record.Shortcut, record.DesktopShortcut })
            {
                // Only paths ending in .lnk are deleted, so a recorded path naming any other file
                // is left alone; empty entries are skipped.
                if (string.IsNullOrEmpty(link) || !link.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) continue;
                RejectLinks(link);
                if (File.Exists(link)) File.Delete(link);
            }
        }

        private static T ReadJson<T>(string path) where T : class
        {
            RejectLinks(path);
            if (!File.Exists(path)) throw new FileNotFoundException("The maintenance record is missing.", path);
            // The size is checked on disk, so an oversized file is refused without being read.
            if (new FileInfo(path).Length > MaximumRecordLength) throw new InvalidDataException("The maintenance record is too large.");
            return new JavaScriptSerializer { MaxJsonLength = MaximumRecordLength }.Deserialize<T>(File.ReadAllText(path));
        }

        /// <summary>
        /// Writes through a unique temporary file and swaps it in, so readers see the old or the new
        /// record, never a partial one.
        /// </summary>
        private static void WriteJson(string path, object value)
        {
            RejectLinks(path);
            // A random name per write means concurrent writers never share a draft, and CreateNew
            // fails rather than reuse one.
            string draft = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // UTF-8 without a byte order mark.
            byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer { MaxJsonLength = MaximumRecordLength }.Serialize(value));
            // The finally removes any draft left after a failure. After a successful swap the
            // draft name no longer exists.
            try
            {
                // Flush(true) puts the bytes on disk before the swap, so the file that replaces
                // the record is complete.
                using (FileStream output = new FileStream(draft, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                // File.Replace swaps the draft over an existing record without keeping a backup; a
                // first write just renames the draft into place.
                if (File.Exists(path)) File.Replace(draft, path, null); else File.Move(draft, path);
            }
            finally { if (File.Exists(draft)) File.Delete(draft); }
        }
    }
}

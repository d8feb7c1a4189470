/*
 * Guards a server installation directory against concurrent use. Each lease resolves the directory
 * to its final on-disk path, upper-cases and hashes it into a machine-wide mutex name, and holds
 * that mutex until disposed, so two leases on one directory reached through different spellings or
 * links collide. AcquireForRuntime also checks for maintenance and activation markers beside the
 * directory, both before and after taking the mutex, and refuses retained copies and interrupted
 * upgrades. ServerDataPaths separately maps an install root and a validated instance id onto
 * either the in-place legacy layout or a per-instance tree under a program-data root.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ArcShared.ArcUtils {
    #pragma warning disable 1591

    /// <summary>
    /// Exclusive installation ownership, held through a named mutex per installation directory.
    /// </summary>
    public sealed class InstallationLease : IDisposable {
        /// <summary>
        /// Marker files are looked up in the parent of the installation directory. A pending marker
        /// blocks startup just by being there, and the trimmed text of a layout marker must equal
        /// LayoutVersion.
        /// </summary>
        public const string LayoutMarker = "Arc6Activation.layout";
        public const string PendingMarker = "Arc6Activation.pending";
        public const string LayoutVersion = "ARC6-COOPERATING-ACTIVATION-1";

        /// <summary>
        /// Set only once the mutex is owned; Dispose sets it back to null, so a second Dispose does
        /// nothing.
        /// </summary>
        private Mutex mutex;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint capacity, uint flags);

        /// <summary>
        /// Opens the directory itself with no access rights and asks Windows for the path the
        /// handle finally resolves to, so junctions and symbolic links along the way are followed.
        /// The flags value is passed straight to GetFinalPathNameByHandleW and selects the form of
        /// the returned path.
        /// </summary>
        private static string FinalDirectory(string directory, uint flags) {
            using (SafeFileHandle handle = CreateFileW(directory, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot identify the installation directory.");
                StringBuilder text = new StringBuilder(512);
                uint length = GetFinalPathNameByHandleW(handle, text, (uint)text.Capacity, flags);
                // When the buffer is too small, the API returns the size it needs including the
                // terminating null, so the buffer is grown once and the call repeated; for
                // example, 700 returned against a capacity of 512 grows the capacity to 701.
                if (length >= text.Capacity) {
                    text.Capacity = checked((int)length + 1);
                    length = GetFinalPathNameByHandleW(handle, text, (uint)text.Capacity, flags);
                }
                // Zero means the call failed, and a result that still does not fit after the retry
                // is treated the same way.
                if (length == 0 || length >= text.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot resolve the installation directory.");
                return text.ToString().TrimEnd('\\');
            }
        }

        /// <summary>
        /// Normalises to an absolute path without trailing separators and refuses blank input and
        /// drive roots; for example, "C:\" trims to "C:", whose file name is empty, so it is
        /// refused.
        /// </summary>
        private static string FullDirectory(string directory) {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Installation directory required.");
            string full = Path.GetFullPath(directory).TrimEnd('\\', '/');
            if (Path.GetFileName(full).Length == 0 || full.EndsWith(":")) throw new ArgumentException("A drive root is not an installation directory.");
            return full;
        }

        private static string MutexName(string directory) {
            string full = FullDirectory(directory);
            // For a directory that does not exist yet, its parent is resolved and the last name
            // appended, so a lease can be taken before the directory is created; the parent must
            // exist.
            string target = Directory.Exists(full) ? FinalDirectory(full, 0x02) : FinalDirectory(Path.GetDirectoryName(full), 0x02) + "\\" + Path.GetFileName(full);
            // Upper-casing before hashing makes the name ignore case, and the Global prefix makes
            // every session share the mutex; the suffix is the 64-character hex SHA-256.
            using (SHA256 hash = SHA256.Create()) return @"Global\ARC6.Installation." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(target.ToUpperInvariant()))).Replace("-", "");
        }

        /// <summary>
        /// Returns false only when the file or its directory is absent. A directory or reparse
        /// point at the marker path throws rather than counting as a marker, so a link cannot stand
        /// in for one, and other I/O errors propagate.
        /// </summary>
        private static bool MarkerExists(string path) {
            try {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("Invalid activation marker; startup refused.");
                return true;
            } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        }

        private static void CheckRuntimeLayout(string directory) {
            string safeDirectory = FinalDirectory(FullDirectory(directory), 0);
            // The resolved path comes back in the \\?\ long form, and this strips it to a UNC or
            // drive path so the name and suffix checks below compare plain paths; for example,
            // \\?\UNC\srv\share\x becomes \\srv\share\x.
            if (safeDirectory.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) safeDirectory = @"\\" + safeDirectory.Substring(8);
            else if (safeDirectory.StartsWith(@"\\?\", StringComparison.Ordinal)) safeDirectory = safeDirectory.Substring(4);
            string parent = Path.GetDirectoryName(safeDirectory);
            // Maintenance state lives in a sibling directory named after the installation plus
            // .ARC6-maintenance, and the first pending file found among the three decides the
            // message.
            if (MarkerExists(Path.Combine(safeDirectory + ".ARC6-maintenance", "relocation-pending.json")))
                throw new InvalidOperationException("An ARC6 relocation needs recovery. Use the upgrade kit before starting this installation.");
            if (MarkerExists(Path.Combine(safeDirectory + ".ARC6-maintenance", "removal-pending.json")))
                throw new InvalidOperationException("An interrupted instance removal must be completed through Installed Apps before startup.");
            if (MarkerExists(Path.Combine(safeDirectory + ".ARC6-maintenance", "pending.json")))
                throw new InvalidOperationException("An interrupted upgrade needs recovery. Run Recover in the ARC6 upgrade kit before starting this installation.");
            // A directory whose parent is such a maintenance sibling is a retained copy and must
            // not run.
            if (Path.GetFileName(parent).EndsWith(".ARC6-maintenance", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This is a retained upgrade copy. Use the ARC6 upgrade kit to restore it to the installation path.");
            if (MarkerExists(Path.Combine(parent, PendingMarker))) throw new InvalidOperationException("An ARC6 activation requires recovery. Complete recovery before starting this installation.");
            string marker = Path.Combine(parent, LayoutMarker);
            // When the parent holds a layout marker, only the child named active may start, and
            // every other sibling under that parent is refused as retained.
            if (MarkerExists(marker)) {
                if (File.ReadAllText(marker).Trim() != LayoutVersion) throw new InvalidOperationException("Unrecognized ARC6 activation layout; startup refused.");
                if (!string.Equals(Path.GetFileName(safeDirectory), "active", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This is a retained ARC6 installation. Start only the active installation.");
            }
        }

        /// <summary>
        /// Creates or opens the named mutex with full control granted to two fixed SIDs and the
        /// current user, then tries to take it without waiting.
        /// </summary>
        private InstallationLease(string directory) {
            MutexSecurity security = new MutexSecurity();
            foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544", WindowsIdentity.GetCurrent().User.Value })
                security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(sid), MutexRights.FullControl, AccessControlType.Allow));
            Mutex candidate = new Mutex(false, MutexName(directory), out bool createdNew, security);
            bool owned = false;
            try {
                // An abandoned mutex counts as owned, because its previous holder exited without
                // releasing it and this wait still acquired it.
                try { owned = candidate.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new InvalidOperationException("This ARC6 installation is already running or under maintenance.");
                // Stored only on success; on any failure the finally block disposes the candidate,
                // so no unowned handle is kept.
                mutex = candidate;
            } finally { if (!owned) candidate.Dispose(); }
        }

        /// <summary>
        /// The layout is checked once to fail fast and again once the mutex is held, because
        /// markers can appear between the first check and acquisition. On the second failure the
        /// lease is released before the exception is rethrown.
        /// </summary>
        public static InstallationLease AcquireForRuntime(string directory) {
            CheckRuntimeLayout(directory); InstallationLease owned = new InstallationLease(directory);
            try { CheckRuntimeLayout(directory); return owned; } catch { owned.Dispose(); throw; }
        }

        /// <summary>
        /// Skips the layout checks, since maintenance is the work that finds and clears those
        /// markers, but it still excludes a running server.
        /// </summary>
        public static InstallationLease AcquireForMaintenance(string activeDirectory) { return new InstallationLease(activeDirectory); }

        public void Dispose() {
            if (mutex == null) return;
            // The mutex is released before its handle is disposed; a Mutex has to be released on
            // the thread that acquired it.
            mutex.ReleaseMutex(); mutex.Dispose(); mutex = null;
        }
    }

    /// <summary>
    /// Immutable set of data locations for one instance, built only through Legacy or ProgramData.
    /// </summary>
    public sealed class ServerDataPaths {
        /// <summary>
        /// Upper-case letters and digits, optionally split once by a hyphen with characters on both
        /// sides.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex InstancePattern = new System.Text.RegularExpressions.Regex(@"^[A-Z0-9]+(?:-[A-Z0-9]+)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public string InstallRoot { get; private set; }
        public string InstanceId { get; private set; }
        public string InstanceRoot { get; private set; }
        public string ConfigRoot { get; private set; }
        public string DatabaseRoot { get; private set; }
        public string LogRoot { get; private set; }
        public string LogPolicyPath { get; private set; }
        public string SetupDataRoot { get; private set; }
        public string LoginDataRoot { get; private set; }
        public string DownloadRoot { get; private set; }
        public string CallbookRoot { get; private set; }
        public string UpgradeHistoryRoot { get; private set; }
        public string WebProjectionRoot { get; private set; }
        public bool UsesProgramData { get; private set; }

        private ServerDataPaths() { }

        public static string NormalizeInstanceId(string value) {
            string id = (value ?? "").Trim().ToUpperInvariant();
            // The value is trimmed and upper-cased, then needs 1 to 32 characters, must match the
            // pattern and must not be a reserved device name. For example, " w1aw-2 " becomes
            // "W1AW-2", while "com1" becomes "COM1" and is refused.
            if (id.Length == 0 || id.Length > 32 || !InstancePattern.IsMatch(id) ||
                System.Text.RegularExpressions.Regex.IsMatch(id, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                throw new ArgumentException("Instance id must be a callsign-style value containing letters, digits and one optional hyphen.", "value");
            return id;
        }

        /// <summary>
        /// Keeps everything under the install root itself: configuration and data sit under Cfg,
        /// and the database root is the install root.
        /// </summary>
        public static ServerDataPaths Legacy(string installRoot, string instanceId) {
            string full = FullDirectory(installRoot, "installRoot");
            return new ServerDataPaths {
                InstallRoot = full,
                InstanceId = NormalizeInstanceId(instanceId),
                InstanceRoot = full,
                ConfigRoot = Path.Combine(full, "Cfg"),
                DatabaseRoot = full,
                LogRoot = Path.Combine(full, "Logs"),
                LogPolicyPath = Path.Combine(full, "Cfg", "Libs", "ArcServerLog4net.xml"),
                SetupDataRoot = Path.Combine(full, "Cfg", "Setup"),
                LoginDataRoot = Path.Combine(full, "Cfg", "Login"),
                DownloadRoot = Path.Combine(full, "Cfg", "Downloads"),
                CallbookRoot = Path.Combine(full, "Cfg", "UsVeCallbook"),
                UpgradeHistoryRoot = Path.Combine(full, "Cfg", "UpgradeHistory"),
                WebProjectionRoot = Path.Combine(full, "WebProjection"),
                UsesProgramData = false
            };
        }

        /// <summary>
        /// Places each instance under AR-Cluster\Instances\&lt;id&gt; below the program-data root,
        /// so several instances can share one install root; for example, C:\ProgramData and W1AW
        /// give C:\ProgramData\AR-Cluster\Instances\W1AW.
        /// </summary>
        public static ServerDataPaths ProgramData(string installRoot, string programDataRoot, string instanceId) {
            string full = FullDirectory(installRoot, "installRoot");
            string data = FullDirectory(programDataRoot, "programDataRoot");
            string id = NormalizeInstanceId(instanceId);
            string instance = Path.Combine(data, "AR-Cluster", "Instances", id);
            return new ServerDataPaths {
                InstallRoot = full, InstanceId = id, InstanceRoot = instance,
                ConfigRoot = Path.Combine(instance, "Config"),
                DatabaseRoot = Path.Combine(instance, "Database"),
                LogRoot = Path.Combine(instance, "Logs"),
                LogPolicyPath = Path.Combine(instance, "Cfg", "Libs", "ArcServerLog4net.xml"),
                SetupDataRoot = Path.Combine(instance, "Data", "Setup"),
                LoginDataRoot = Path.Combine(instance, "Data", "Login"),
                DownloadRoot = Path.Combine(instance, "Data", "Downloads"),
                CallbookRoot = Path.Combine(instance, "Callbook"),
                UpgradeHistoryRoot = Path.Combine(instance, "UpgradeHistory"),
                WebProjectionRoot = Path.Combine(instance, "WebProjection"),
                UsesProgramData = true
            };
        }

        public static string DefaultProgramDataRoot() {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        private static string FullDirectory(string value, string parameter) {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Directory is required.", parameter);
            // Only fully qualified paths pass. Root-relative paths such as \data, drive-relative
            // paths such as C:data, relative paths and the \\?\ and \\.\ prefixes are refused
            // before normalising.
            if (Path.GetPathRoot(value) == @"\" || Path.GetPathRoot(value) == "/" || !Path.IsPathRooted(value) || value.StartsWith(@"\\?\") || value.StartsWith(@"\\.\") || (value.Length >= 2 && value[1] == ':' && (value.Length < 3 || (value[2] != Path.DirectorySeparatorChar && value[2] != Path.AltDirectorySeparatorChar)))) throw new ArgumentException("An absolute directory is required.", parameter);
            string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A result equal to its own root is refused; for example, D:\ trims to D:, which
            // equals the trimmed root.
            if (full.Length == 0 || string.Equals(Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), full, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("A drive root is not a valid ARC6 directory.", parameter);
            return full;
        }
    }
}

/*
 * Grants one process at a time an exclusive lease on an installation directory. The directory is
 * resolved to its final path, upper-cased and hashed with SHA-256 into a Global mutex name, so
 * that different spellings, links and logon sessions all meet at one lock. Off Windows, a byte
 * lock on a temp file provides the cross-process exclusion instead. Runtime acquisition checks the
 * on-disk maintenance and activation markers both before and after taking the lease; maintenance
 * acquisition takes the lease alone. Dispose releases the lease and must run on the thread that
 * acquired it, because a mutex is owned by a thread.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Cross-session exclusive lease. The final directory path is hashed to one
    /// global named mutex; the lease is thread affine.
    /// </summary>
    public sealed class InstallationLease : IDisposable
    {
        /// <summary>
        /// These are the marker file names, and the exact text a layout marker must contain.
        /// CheckRuntimeLayout looks for both names in the parent of the installation directory.
        /// </summary>
        public const string LayoutMarker = "Arc6Activation.layout";
        public const string PendingMarker = "Arc6Activation.pending";
        public const string LayoutVersion = "ARC6-COOPERATING-ACTIVATION-1";

        /// <summary>
        /// Non-null only while the lease is owned. It is null before acquisition and after Dispose,
        /// which is what makes a second Dispose return early.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Set only off Windows, where its byte lock is what other processes see.
        /// </summary>
        private FileStream lockFile;

        /// <summary>
        /// Both imports use SetLastError so that Marshal.GetLastWin32Error reports the failure code
        /// of the call that just failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string name,
            uint access,
            uint share,
            IntPtr security,
            uint disposition,
            uint flags,
            IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(
            SafeFileHandle handle,
            StringBuilder path,
            uint capacity,
            uint flags);

        /// <summary>
        /// Returns the resolved path of an existing directory. On Windows it opens a handle to the
        /// directory and asks the kernel for its final path, so junctions and symbolic links
        /// resolve to the object they point at. The flags value selects the returned path form and
        /// is passed straight to GetFinalPathNameByHandleW. A trailing separator is removed in both
        /// branches.
        /// </summary>
        private static string FinalDirectory(string directory, uint flags)
        {
            // Off Windows (Mono) there is no kernel32; the full path stands for the final path.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                var full = System.IO.Path.GetFullPath(directory);
                if (!Directory.Exists(full))
                    throw new DirectoryNotFoundException("Cannot identify the installation directory.");
                // Keeps the single-character root "/" intact; any other path loses its trailing
                // slashes, so "/opt/arc/" becomes "/opt/arc".
                return full.Length > 1 ? full.TrimEnd('/') : full;
            }
            // Share R/W/D so this query cannot steal the ownership of the lease,
            // marker or upgrade operation being guarded.
            using (SafeFileHandle handle = CreateFileW(
                directory,
                0,
                3 | 4 | 1,
                IntPtr.Zero,
                3,
                0x02000000,
                IntPtr.Zero))
            {
                // A missing or inaccessible directory surfaces as a Win32Exception. The error code
                // is read at once, while it is still the one set by CreateFileW.
                if (handle.IsInvalid)
                {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(),
                        "Cannot identify the installation directory.");
                }
                // Starts with room for 512 characters; longer paths are handled by the retry
                // below.
                var path = new StringBuilder(512);
                var length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, flags);
                // When the buffer is too small, the function returns the required size including
                // the terminating null, not the path length, so a result at or above capacity
                // means retry. For a 600-character path, the first call returns 601, capacity
                // becomes 602 and the second call returns 600.
                if (length >= path.Capacity)
                {
                    path.Capacity = checked((int)length + 1);
                    length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, flags);
                }
                // Zero means failure, and a second oversized result means the buffer was still too
                // small. Both are reported as an exception instead of returning a truncated path.
                if (length == 0 || length >= path.Capacity)
                {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(),
                        "Cannot resolve the installation directory.");
                }
                return path.ToString().TrimEnd('\\');
            }
        }

        /// <summary>
        /// Validates and normalises the caller's path before any resolution: blank input is
        /// rejected, the path is made absolute, and trailing separators are removed. A drive root
        /// such as "C:\" trims to "C:", which has an empty file name and ends in a colon, so it is
        /// refused. On Mono, "/" trims to an empty string and is refused the same way.
        /// </summary>
        private static string FullDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Installation directory required.");
            var fullPath = System.IO.Path.GetFullPath(directory).TrimEnd('\\', '/');
            if (string.IsNullOrEmpty(System.IO.Path.GetFileName(fullPath)) || fullPath.EndsWith(":"))
                throw new ArgumentException("A drive root is not an installation directory.");
            return fullPath;
        }

        /// <summary>
        /// Builds the global mutex name shared by every process that leases the same directory.
        /// Upper-casing before hashing makes differently cased spellings of one path collide. The
        /// SHA-256 digest keeps the name at a fixed length whatever the path.
        /// </summary>
        private static string MutexName(string directory)
        {
            var fullPath = FullDirectory(directory);
            string canonical;
            // Maintenance commonly leases an installation path before its first
            // staging directory has been created. Canonicalise the parent and
            // retain the leaf; once the path exists, the final object path wins.
            if (Directory.Exists(fullPath))
                canonical = FinalDirectory(fullPath, 0x2);
            else
            {
                // For a path not yet created, only the parent is resolved, so the parent must
                // already exist or FinalDirectory throws. A missing "C:\ARC6\active" hashes the
                // resolved form of "C:\ARC6" plus "\active", which is the same string produced
                // once the folder exists, as long as the leaf is not itself a link.
                var parent = FinalDirectory(System.IO.Path.GetDirectoryName(fullPath), 0x2);
                canonical = parent + "\\" + System.IO.Path.GetFileName(fullPath);
            }
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter yields dash-separated hex pairs; removing the dashes leaves 64
                // continuous hex characters.
                var digest = sha256.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToUpperInvariant()));
                // The Global prefix places the mutex in the machine-wide namespace, so leases
                // taken in different logon sessions exclude each other.
                return "Global\\ARC6.Installation." + BitConverter.ToString(digest).Replace("-", "");
            }
        }

        /// <summary>
        /// Reports whether a marker file is present. A missing file or missing parent folder counts
        /// as absent. A directory or reparse point with the marker's name throws, so a folder or
        /// link cannot pose as a marker. Any other I/O or access error propagates and also stops
        /// startup.
        /// </summary>
        private static bool MarkerExists(string path)
        {
            try
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException("Invalid activation marker; startup refused.");
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// Refuses startup when the directory is in an interrupted or non-active state, checking in
        /// a fixed order. First come the three pending markers in the sibling
        /// "&lt;dir&gt;.ARC6-maintenance" folder, then whether the parent is itself such a folder,
        /// then the pending and layout markers in the parent. With a valid layout marker, only a
        /// directory named "active" may start: C:\ARC6\active passes while C:\ARC6\previous is
        /// refused.
        /// </summary>
        private static void CheckRuntimeLayout(string directory)
        {
            // Uses the final path, so a link to another tree is judged by where that tree really
            // lives.
            var fullPath = FinalDirectory(FullDirectory(directory), 0);
            // Removes the long-path prefixes so later string operations see ordinary paths:
            // "\\?\UNC\server\share\ARC6" becomes "\\server\share\ARC6" and "\\?\C:\ARC6\active"
            // becomes "C:\ARC6\active".
            if (fullPath.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                fullPath = @"\\" + fullPath.Substring(8);
            else if (fullPath.StartsWith(@"\\?\", StringComparison.Ordinal))
                fullPath = fullPath.Substring(4);
            // The parent folder is where the pending and layout activation markers are looked for.
            var root = System.IO.Path.GetDirectoryName(fullPath);
            var relocationPending = System.IO.Path.Combine(fullPath + ".ARC6-maintenance", "relocation-pending.json");
            if (MarkerExists(relocationPending))
                throw new InvalidOperationException("An ARC6 relocation needs recovery. Use the upgrade kit before starting this installation.");
            var removal = System.IO.Path.Combine(fullPath + ".ARC6-maintenance", "removal-pending.json");
            if (MarkerExists(removal))
                throw new InvalidOperationException("An interrupted instance removal must be completed through Installed Apps before startup.");
            var maintenancePending = System.IO.Path.Combine(fullPath + ".ARC6-maintenance", "pending.json");
            if (MarkerExists(maintenancePending))
                throw new InvalidOperationException("An interrupted upgrade needs recovery. Run Recover in the ARC6 upgrade kit before starting this installation.");
            // A retained full copy may contain an old Cooperating Activation marker
            // and mistakenly resemble a newly committed active tree. The maintenance
            // suffix itself is an explicit retained-backup marker and must never
            // masquerade as an active runnable installation.
            if (System.IO.Path.GetFileName(root).EndsWith(".ARC6-maintenance", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This is a retained upgrade copy. Use the ARC6 upgrade kit to restore it to the installation path.");
            var pending = System.IO.Path.Combine(root, PendingMarker);
            if (MarkerExists(pending))
                throw new InvalidOperationException("An ARC6 activation requires recovery. Complete recovery before starting this installation.");
            var layout = System.IO.Path.Combine(root, LayoutMarker);
            if (MarkerExists(layout))
            {
                // The marker's text must equal LayoutVersion after trimming, so a trailing newline
                // is tolerated but any other content stops startup.
                if (File.ReadAllText(layout).Trim() != LayoutVersion)
                    throw new InvalidOperationException("Unrecognized ARC6 activation layout; startup refused.");
                if (!string.Equals(System.IO.Path.GetFileName(fullPath), "active", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("This is a retained ARC6 installation. Start only the active installation.");
            }
        }

        /// <summary>
        /// Takes the lease without waiting: on Windows through a named mutex with an explicit
        /// access list, and off Windows through AcquireOffWindows.
        /// </summary>
        private InstallationLease(string directory)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                AcquireOffWindows(directory);
                return;
            }
            var owner = WindowsIdentity.GetCurrent().User;
            var security = new MutexSecurity();
            // S-1-5-18 and S-1-5-32-544 are the well-known SIDs for LocalSystem and the built-in
            // Administrators group; together with the current user, each gets full control of the
            // mutex.
            foreach (var identity in new[] { "S-1-5-18", "S-1-5-32-544", owner.Value })
            {
                security.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(identity),
                    MutexRights.FullControl,
                    AccessControlType.Allow));
            }

            bool created;
            // Opens the existing mutex if another process created it. The access list is applied
            // only when this call creates it.
            var candidate = new Mutex(false, MutexName(directory), out created, security);
            bool acquired = false;
            try
            {
                try
                {
                    // A zero timeout makes this a try-lock, so a held lease fails at once instead
                    // of blocking.
                    acquired = candidate.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // Windows grants ownership to the new caller when the predecessor
                    // exited abruptly; the runtime preflight freshly revalidates state.
                    acquired = true;
                }

                // On this failure the mutex field stays null, so no caller receives an object that
                // does not own the lease.
                if (!acquired)
                    throw new InvalidOperationException("This ARC6 installation is already running or under maintenance.");
                mutex = candidate;
            }
            finally
            {
                // Disposes the handle on every failure path, including an unexpected exception
                // from WaitOne. A successfully acquired mutex survives in the field.
                if (!acquired)
                    candidate.Dispose();
            }
        }

        /// <summary>
        /// Off Windows (Mono) there are no Windows accounts or mutex ACLs, and a named mutex is
        /// private to its process. The lease is then an fcntl lock on a file in the temp folder,
        /// named like the mutex, which other processes see; the mutex keeps the thread-affine
        /// release.
        /// </summary>
        private void AcquireOffWindows(string directory)
        {
            var name = MutexName(directory);
            // The lock file is named after the mutex name without its Global prefix, ending in
            // ".lock" in the temp folder. Every process leasing the same directory therefore opens
            // the same file.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name.Replace("Global\\", string.Empty) + ".lock");
            // Broad sharing lets competing processes open the file too; exclusion comes from the
            // byte lock, not from the share mode.
            var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                // Locking the first byte throws IOException while another process holds it. The
                // lock lasts until the stream is disposed.
                file.Lock(0, 1);
            }
            catch (IOException)
            {
                file.Dispose();
                throw new InvalidOperationException("This ARC6 installation is already running or under maintenance.");
            }
            bool created;
            var candidate = new Mutex(false, name, out created);
            // If the mutex cannot be taken, both handles are disposed, which also drops the file
            // lock acquired above.
            if (!candidate.WaitOne(0))
            {
                candidate.Dispose();
                file.Dispose();
                throw new InvalidOperationException("This ARC6 installation is already running or under maintenance.");
            }
            // Both fields are set only after both locks have succeeded.
            mutex = candidate;
            lockFile = file;
        }

        /// <summary>
        /// Runtime entry point. The first layout check refuses a blocked installation before
        /// touching the lease. The second runs while holding it, so markers present by the time
        /// this process owns the lease are still seen. If the second check fails, the lease is
        /// released before the exception propagates.
        /// </summary>
        public static InstallationLease AcquireForRuntime(string directory)
        {
            CheckRuntimeLayout(directory);
            var lease = new InstallationLease(directory);
            // A maintenance operation may create marker files between the two
            // checks. Only a mutex holder may therefore accept this final snapshot.
            try
            {
                CheckRuntimeLayout(directory);
                return lease;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Takes the lease with no layout check, so it succeeds even while markers that block
        /// runtime startup are present.
        /// </summary>
        public static InstallationLease AcquireForMaintenance(string activeDirectory)
        {
            return new InstallationLease(activeDirectory);
        }

        /// <summary>
        /// A second call finds mutex null and returns. ReleaseMutex throws when called from a
        /// thread other than the acquiring one, and then nothing is disposed.
        /// </summary>
        public void Dispose()
        {
            if (mutex == null)
                return;
            mutex.ReleaseMutex();
            mutex.Dispose();
            mutex = null;
            // Off Windows, the lock file is closed after the mutex is released, so the
            // cross-process lock is freed last.
            if (lockFile != null)
            {
                lockFile.Dispose();
                lockFile = null;
            }
        }
    }
}

/*
 * Locates, inspects, stops and restarts the ArcServer.exe process running from one installation
 * folder during an upgrade by Setup. Find is the shared lookup. It matches processes by full
 * executable path, using WMI on Windows and /proc command lines elsewhere, refuses two matches,
 * and can bind the result to a recorded process id and start time. Probe reports a pid and UTC
 * start ticks, and CaptureRestartContext and Stop take such a pair and refuse to act if the
 * process found now differs. InstanceRestartContext converts a token's launch context to and from
 * a pipe-delimited string, and Start launches the executable only when Setup's own context matches
 * the expected one.
 */
using System;
using System.Windows.Forms;
using Arc6Update;

namespace Arc6Upgrade
{
    /// <summary>
    /// Verifies process identity after the UAC elevation boundary. Stop sends a normal close and never falls
    /// back to force termination.
    /// </summary>
    internal static class InstanceProcessControl
    {
        /// <summary>
        /// Returns "STOPPED" when no matching process exists, otherwise "RUNNING|pid|UTC start
        /// ticks|window title". The pid and ticks pair identifies this exact process instance even
        /// if the pid is later reused.
        /// </summary>
        internal static string Probe(string installation, UpdateOrigin.Instance origin)
        {
            using (System.Diagnostics.Process process = Find(installation, origin))
            {
                if (process == null) return "STOPPED";
                // Pipes and line breaks in the title become spaces, so the record always splits
                // into exactly four fields on one line. A null title becomes empty.
                string title = (process.MainWindowTitle ?? "").Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ');
                return "RUNNING|" + process.Id.ToString() + "|" + process.StartTime.ToUniversalTime().Ticks.ToString() + "|" + title;
            }
        }

        /// <summary>
        /// Reads the process token only if the process is still the instance described by
        /// observedPid and observedTicks, and returns InstanceRestartContext.ToString output.
        /// </summary>
        internal static string CaptureRestartContext(string installation, UpdateOrigin.Instance origin,
            int observedPid, long observedTicks)
        {
            using (System.Diagnostics.Process process = Find(installation, origin))
            {
                if (process == null || process.Id != observedPid ||
                    process.StartTime.ToUniversalTime().Ticks != observedTicks)
                    throw new InvalidOperationException("The selected instance changed before its launch context could be captured.");
                InstanceRestartContext context = InstanceRestartContext.Read(process);
                // The process may exit while Read inspects it by pid, so a context from a process
                // that has since exited is not returned.
                if (process.HasExited)
                    throw new InvalidOperationException("ARC6 stopped before its launch context could be verified.");
                return context.ToString();
            }
        }

        internal static string Stop(string installation, UpdateOrigin.Instance origin, int observedPid, long observedTicks)
        {
            using (System.Diagnostics.Process process = Find(installation, origin))
            {
                // An already stopped instance counts as success; the text after the pipe is the
                // message.
                if (process == null) return "STOPPED|The selected instance is already stopped.";
                // A changed start time with the same pid means the pid now belongs to a newer
                // process, so nothing is closed.
                if (process.Id != observedPid || process.StartTime.ToUniversalTime().Ticks != observedTicks)
                    throw new InvalidOperationException("The selected instance changed since Setup inspected it. Refresh status before stopping it.");
                // When the window lookup yields a handle, the close request goes there; otherwise
                // the standard main-window close is tried. Either way a false result throws
                // instead of escalating.
                IntPtr target = Arc6WindowInterop.InstanceCloseTarget.Find(process.Id);
                bool requested = target != IntPtr.Zero ? Arc6WindowInterop.InstanceCloseTarget.RequestClose(target, process.Id) : process.CloseMainWindow();
                if (!requested)
                    throw new InvalidOperationException("The selected instance could not accept a close request. Close any open ARC6 dialog and retry. If it is minimized to the system tray, open the hidden-icons arrow near the clock, right-click AR-Cluster, choose Exit AR-Cluster and confirm shutdown. Then click Refresh status in Setup.");
                // Waits up to 60000 ms, one minute. The process handle is disposed on leaving the
                // block whether or not the process exited.
                if (!process.WaitForExit(60000))
                    throw new InvalidOperationException("The selected instance did not close within one minute. Check its exit confirmation. If it is minimized to the system tray, open the hidden-icons arrow near the clock, right-click AR-Cluster, choose Exit AR-Cluster and confirm shutdown. Then click Refresh status in Setup. Setup did not force-stop it.");
            }
            // Searches again after the close so that another process started from the same folder
            // is noticed. With a bound origin such a process makes Find throw; otherwise the check
            // on the next line throws.
            using (System.Diagnostics.Process remaining = Find(installation, origin))
                if (remaining != null) throw new InvalidOperationException("An ARC6 process is still running from the selected installation.");
            return "STOPPED|The selected instance closed normally.";
        }

        /// <summary>
        /// Returns the single process whose executable is root\ArcServer.exe, or null, and the
        /// caller must dispose it. With a non-null origin whose ProcessId is positive, the match
        /// must also have that pid and UTC start ticks.
        /// </summary>
        internal static System.Diagnostics.Process Find(string installation, UpdateOrigin.Instance origin)
        {
            // For example, "C:\ARC6\" becomes root "C:\ARC6" and expected "C:\ARC6\ArcServer.exe".
            string root = System.IO.Path.GetFullPath(installation).TrimEnd('\\');
            string expected = System.IO.Path.Combine(root, "ArcServer.exe");
            System.Diagnostics.Process selected = null;
            // The else covers both using statements and the whole foreach, so WMI is queried only
            // on Windows.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) selected = FindByCommandLine(expected);
            else
            using (System.Management.ManagementObjectSearcher search = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name='ArcServer.exe'"))
            using (System.Management.ManagementObjectCollection rows = search.Get())
            foreach (System.Management.ManagementObject row in rows)
            {
                string path = row["ExecutablePath"] as string;
                // The name filter means this row is an ArcServer.exe from some folder. A row
                // without a path cannot be compared, so the search stops instead of skipping it,
                // and any match already selected is disposed first.
                if (string.IsNullOrEmpty(path)) { if (selected != null) selected.Dispose(); throw new InvalidOperationException("Cannot verify a running ARC6 process path. Run Setup with administrator rights."); }
                // The comparison is case-insensitive like Windows paths, so same-named executables
                // in other folders are skipped.
                if (!string.Equals(System.IO.Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase)) continue;
                int candidateId = Convert.ToInt32(row["ProcessId"]);
                System.Diagnostics.Process candidate;
                try { candidate = System.Diagnostics.Process.GetProcessById(candidateId); }
                catch (ArgumentException) { continue; } // exited between WMI query and inspection
                // A second match from the same folder is an error rather than a choice, and both
                // handles are released before throwing.
                if (selected != null) { candidate.Dispose(); selected.Dispose();
                    throw new InvalidOperationException("More than one process is running from this installation; stop them manually."); }
                selected = candidate;
            }
            // The start time is read only when binding to an origin. Any failure reading it is
            // rethrown as InvalidOperationException after disposing the match.
            if (selected != null && origin != null && origin.ProcessId > 0)
            {
                long ticks;
                try { ticks = selected.StartTime.ToUniversalTime().Ticks; }
                catch (Exception exc)
                {
                    selected.Dispose();
                    throw new InvalidOperationException("Cannot verify the ARC6 process start time: " + exc.Message);
                }
                // Both the pid and the start ticks must match, so a reused pid is not accepted.
                if (selected.Id != origin.ProcessId || ticks != origin.StartedUtcTicks)
                {
                    selected.Dispose();
                    throw new InvalidOperationException("A different process now runs from the bound installation. Stop it manually; Setup will not close it automatically.");
                }
            }
            return selected;
        }

        /// <summary>
        /// Off Windows there is no WMI; the runtime host starts ArcServer.exe with its full path as
        /// a command-line argument, read here from /proc. Two matches are refused as with WMI.
        /// </summary>
        private static System.Diagnostics.Process FindByCommandLine(string expected)
        {
            System.Diagnostics.Process selected = null;
            // Each numeric /proc entry is a process; non-numeric entries are skipped by the
            // TryParse below.
            foreach (string directory in System.IO.Directory.GetDirectories("/proc"))
            {
                int candidateId;
                if (!int.TryParse(System.IO.Path.GetFileName(directory), out candidateId)) continue;
                string[] words;
                // cmdline holds NUL-separated arguments. A process that exits or cannot be read is
                // skipped.
                try { words = System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "cmdline")).Split('\0'); }
                catch (System.IO.IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // Any argument equal to the full path counts, compared case-insensitively as on
                // Windows.
                if (!Array.Exists(words, word => string.Equals(word, expected, StringComparison.OrdinalIgnoreCase))) continue;
                System.Diagnostics.Process candidate;
                try { candidate = System.Diagnostics.Process.GetProcessById(candidateId); }
                catch (ArgumentException) { continue; }
                if (selected != null) { candidate.Dispose(); selected.Dispose();
                    throw new InvalidOperationException("More than one process is running from this installation; stop them manually."); }
                selected = candidate;
            }
            return selected;
        }
    }

    /// <summary>Launch context of the exact ARC6 process being replaced. A non-elevated process captured by an
    /// elevated Setup must be restarted non-elevated in the same logon session.</summary>
    internal sealed class InstanceRestartContext
    {
        /// <summary>
        /// Whether the token was elevated when read; Matches requires the same value for a restart.
        /// </summary>
        internal readonly bool Elevated;
        internal readonly string UserSid;
        internal readonly int SessionId;
        /// <summary>
        /// Always 16 uppercase hex digits after the constructor runs.
        /// </summary>
        internal readonly string AuthenticationId;
        internal InstanceRestartContext(bool elevated, string userSid, int sessionId, string authenticationId)
        {
            Elevated = elevated;
            // Constructing a SecurityIdentifier rejects a malformed SID string, and .Value yields
            // its canonical text for Matches to compare.
            UserSid = new System.Security.Principal.SecurityIdentifier(userSid).Value;
            // Zero or negative session ids are refused, because an automatic restart needs an
            // interactive session.
            if (sessionId <= 0) throw new System.IO.InvalidDataException("Automatic restart requires an interactive Windows session.");
            SessionId = sessionId;
            ulong auth;
            // Exactly 16 characters must parse as hex. They are then re-emitted with X16, so
            // "00000000000abcde" becomes "00000000000ABCDE" and letter case cannot defeat Matches.
            if (authenticationId == null || authenticationId.Length != 16 ||
                !ulong.TryParse(authenticationId, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out auth))
                throw new System.IO.InvalidDataException("Invalid Windows logon identity.");
            AuthenticationId = auth.ToString("X16", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Produces the form Parse accepts, e.g. "NORMAL|&lt;sid&gt;|1|00000000000ABCDE".
        /// </summary>
        public override string ToString()
        {
            return (Elevated ? "ELEVATED" : "NORMAL") + "|" + UserSid + "|" +
                SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + AuthenticationId;
        }
        /// <summary>
        /// Inverse of ToString. Null is treated as empty text and fails the four-part check, and
        /// NumberStyles.None accepts only digits for the session, so "+1" or " 1" are refused. The
        /// constructor then checks the SID, session &gt; 0 and the 16-digit id.
        /// </summary>
        internal static InstanceRestartContext Parse(string value)
        {
            string[] parts = (value ?? "").Split('|');
            int session;
            if (parts.Length != 4 || (parts[0] != "NORMAL" && parts[0] != "ELEVATED") ||
                !int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out session))
                throw new System.IO.InvalidDataException("The previous launch context was not verified.");
            return new InstanceRestartContext(parts[0] == "ELEVATED", parts[1], session, parts[3]);
        }
        /// <summary>
        /// All four fields must be equal, and null never matches.
        /// </summary>
        internal bool Matches(InstanceRestartContext other)
        {
            return other != null && Elevated == other.Elevated && UserSid == other.UserSid &&
                SessionId == other.SessionId && AuthenticationId == other.AuthenticationId;
        }
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int informationClass,
            out int value, int size, out int returned);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
        private static extern bool GetTokenInformationBuffer(IntPtr token, int informationClass,
            IntPtr value, int size, out int returned);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]
        private static extern bool IsTokenRestricted(IntPtr token);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// The user32 function, distinct from the Windows Forms MessageBox class used by Show off
        /// Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);
        internal static InstanceRestartContext Read(System.Diagnostics.Process process)
        {
            // The process handle is needed only to open the token, so the finally closes it
            // whether or not OpenProcessToken succeeds. The token itself is closed by the later
            // finally.
            IntPtr processHandle = OpenProcess(0x1000, false, process.Id);
            if (processHandle == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Cannot inspect the ARC6 process.");
            IntPtr token;
            try
            {
                if (!OpenProcessToken(processHandle, 0x0008, out token))
                    throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Cannot inspect the ARC6 launch credentials.");
            }
            finally { CloseHandle(processHandle); }
            try
            {
                using (System.Security.Principal.WindowsIdentity identity = new System.Security.Principal.WindowsIdentity(token))
                {
                    // Tokens without a user, the SYSTEM account and restricted tokens are refused,
                    // so only an ordinary user logon is reproduced by a restart.
                    if (identity.User == null || identity.IsSystem || IsTokenRestricted(token))
                        throw new InvalidOperationException("This Windows security context requires a manual ARC6 restart.");
                    // Information class 20 is read as a 4-byte value where any nonzero means
                    // elevated. Class 12 gives the session id that the constructor checks.
                    bool elevated = ReadTokenInt(token, 20) != 0;
                    int session = ReadTokenInt(token, 12);
                    string authentication = ReadAuthenticationId(token);
                    return new InstanceRestartContext(elevated, identity.User.Value, session, authentication);
                }
            }
            finally { CloseHandle(token); }
        }
        /// <summary>
        /// Succeeds only when the call reports exactly 4 bytes written; anything else throws with
        /// the last Win32 error.
        /// </summary>
        private static int ReadTokenInt(IntPtr token, int informationClass)
        {
            int value, returned;
            if (!GetTokenInformation(token, informationClass, out value, 4, out returned) || returned != 4)
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Cannot inspect the ARC6 token.");
            return value;
        }
        private static string ReadAuthenticationId(IntPtr token)
        {
            int needed;
            // The first call passes no buffer only to learn the required size in needed, and its
            // result is ignored.
            GetTokenInformationBuffer(token, 10, IntPtr.Zero, 0, out needed);
            // The size is bounded before allocating. Under 16 bytes could not hold the 8 bytes
            // read at offset 8, and over 4096 is refused.
            if (needed < 16 || needed > 4096) throw new InvalidOperationException("Cannot inspect the Windows logon identity.");
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(needed);
            try
            {
                int returned;
                // A returned size of at least 16 keeps the 8-byte read at offset 8 inside the
                // written data.
                if (!GetTokenInformationBuffer(token, 10, buffer, needed, out returned) || returned < 16)
                    throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Cannot inspect the Windows logon identity.");
                // unchecked keeps the bit pattern of a negative signed value, e.g. -1 becomes
                // FFFFFFFFFFFFFFFF.
                ulong luid = unchecked((ulong)System.Runtime.InteropServices.Marshal.ReadInt64(buffer, 8));
                return luid.ToString("X16", System.Globalization.CultureInfo.InvariantCulture);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Proceeds only when Setup's own token matches the expected context, and a null expected
        /// value refuses too. The child is created directly with UseShellExecute false, so it
        /// inherits Setup's account, session and elevation, and that match is what reproduces the
        /// earlier launch.
        /// </summary>
        internal static void Start(string installation, InstanceRestartContext expected)
        {
            using (System.Diagnostics.Process setup = System.Diagnostics.Process.GetCurrentProcess())
                if (expected == null || !expected.Matches(Read(setup)))
                    throw new InvalidOperationException("Setup cannot reproduce the previous ARC6 account, Windows session and privilege level. ARC6 was left stopped.");
            string root = System.IO.Path.GetFullPath(installation).TrimEnd('\\');
            string executable = System.IO.Path.Combine(root, "ArcServer.exe");
            if (!System.IO.File.Exists(executable)) throw new System.IO.FileNotFoundException("The upgraded ArcServer.exe is missing.", executable);
            // A null origin skips pid binding, so any process running from this folder blocks the
            // start.
            using (System.Diagnostics.Process running = InstanceProcessControl.Find(root, null))
                if (running != null) throw new InvalidOperationException("ARC6 is already running from this installation; no second instance was started.");
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(executable);
            start.UseShellExecute = false;
            start.WorkingDirectory = root;
            // Disposing releases only the handle; the started ARC6 keeps running.
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
                if (process == null) throw new InvalidOperationException("The upgraded instance could not be started.");
        }
        /// <summary>
        /// Places the reason between the fixed explanation and the installation path, then shows it
        /// as a warning.
        /// </summary>
        internal static void ShowManualRestart(string installation, string reason)
        {
            Show("Upgrade completed, but automatic restart could not preserve the previous Windows launch context.\r\n\r\n" + reason +
                "\r\n\r\nStart this installation using your usual shortcut and Windows account:\r\n" + installation,
                "AR-Cluster: manual restart required", 0x30);
        }
        private static void Show(string text, string caption, uint type)
        {
            // user32 exists only on Windows; elsewhere the Windows Forms box shows the same warning.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) System.Windows.Forms.MessageBox.Show(text, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            else MessageBox(IntPtr.Zero, text, caption, type);
        }
    }
}

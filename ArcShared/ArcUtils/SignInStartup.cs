/*
 * Manages per-user Windows Task Scheduler tasks that start a server installation at sign-in
 * through a launcher kept in the installation's maintenance sibling. Each task name is a hash of
 * the installation path, the server identity GUID and the account SID, and the user's requested
 * state is mirrored under a per-task registry key so RestoreRequested can recreate a task that has
 * gone missing. The Schedule.Service COM object is driven through late-bound reflection calls, and
 * the COM objects obtained are released in finally blocks. Before replacing or deleting a task,
 * Owned checks that its XML still matches the shape Definition produces.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace ArcShared.ArcUtils {
    #pragma warning disable 1591

    public static class SignInStartup {
        /// <summary>
        /// Written into both the Source of a task and the first field of its Description; Owned
        /// uses it to recognise tasks created here.
        /// </summary>
        private const string Marker = "AR-Cluster sign-in startup v1";
        /// <summary>
        /// Parent key under the current user; each task gets a subkey named after the task.
        /// </summary>
        private const string Preferences = @"Software\AR-Cluster\SignInStartup";
        private const string TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        private static string DirectoryPath(string path) {
            // Only a drive-letter path is accepted. UNC paths, environment-variable text, quotes
            // and line breaks are refused before normalising, because the path is later embedded
            // in the task's quoted argument string.
            // Off Windows there are no drive letters; a path rooted at / stands for a local directory.
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            if (string.IsNullOrWhiteSpace(path) || (windows ? (path.Length < 3
                    || path[1] != ':' || (path[2] != '\\' && path[2] != '/')) : !path.StartsWith("/", StringComparison.Ordinal))
                    || path.Contains("%") || path.StartsWith(@"\\")
                    || path.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0) throw new ArgumentException("Use a local installation directory.");
            // After trailing separators are trimmed, a Windows path must keep at least one name
            // below the drive root and have no further colon; for example, C:\ becomes C: and is
            // refused, and C:\a:b is refused for its second colon.
            string full = Path.GetFullPath(path).TrimEnd(windows ? '\\' : '/');
            if (windows ? (full.Length < 4 || full[1] != ':' || full[2] != '\\' || full.Substring(3).Contains(":")) : full.Length < 2) throw new ArgumentException("Use a local directory below a drive root.");
            // Every existing ancestor, the directory included, is checked for a reparse point;
            // missing levels are skipped, so the directory itself may not exist yet.
            for (DirectoryInfo current = new DirectoryInfo(full); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Startup cannot use linked installation directories.");
            return full;
        }

        public static string LauncherPath(string installation) {
            // Both the installation and its maintenance Setup directory pass DirectoryPath, so
            // neither may be linked; for example, C:\Arc gives
            // C:\Arc.ARC6-maintenance\Setup\ARC6-SignIn-Launcher.exe.
            return Path.Combine(DirectoryPath(Path.Combine(DirectoryPath(installation) + ".ARC6-maintenance", "Setup")), "ARC6-SignIn-Launcher.exe");
        }

        private static string Identity(string id) {
            Guid value;
            // Returns the GUID in the lower-case hyphenated D form, so braces or upper case in the
            // input give the same task name; the empty GUID is refused.
            if (!Guid.TryParse(id, out value) || value == Guid.Empty) throw new ArgumentException("Startup requires the installed server identity.");
            return value.ToString("D");
        }

        /// <summary>
        /// Argument 0 is ignored. The call is accepted only as "--sign-in &lt;identity&gt;", as
        /// SignInLauncher starts the server, where the identity matches the installed non-empty GUID.
        /// </summary>
        public static bool AllowedLaunch(string[] arguments, Guid installedIdentity) {
            Guid identity;
            // Exactly three arguments are required, so any extra argument also rejects the launch.
            return arguments != null && arguments.Length == 3 && arguments[1] == "--sign-in" && installedIdentity != Guid.Empty
                && Guid.TryParse(arguments[2], out identity) && identity == installedIdentity;
        }

        private static string Sid {
            // Off Windows there are no account SIDs; the process uid in the S-1-22-1 (Unix user) form stands for the account.
            get { return Environment.OSVersion.Platform != PlatformID.Win32NT ? UnixAccountSid() : WindowsIdentity.GetCurrent().User.Value; }
        }
        private static string UnixAccountSid() {
            // Takes the first number on the Uid line of the process status file; for example,
            // "Uid:\t1000\t1000\t1000\t1000" gives S-1-22-1-1000.
            foreach (string line in File.ReadAllLines("/proc/self/status"))
                if (line.StartsWith("Uid:", StringComparison.Ordinal)) return "S-1-22-1-" + line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            throw new InvalidOperationException("The current account id is unknown.");
        }

        public static string TaskName(string installation, string identity, string sid) {
            // Builds a SecurityIdentifier only to validate the SID text, which throws when the
            // text is malformed; the object is discarded.
            new SecurityIdentifier(sid);
            // The path is upper-cased so that path case does not change the name, and hashing
            // keeps the name a fixed length and free of path characters.
            string source = DirectoryPath(installation).ToUpperInvariant() + "|" + Identity(identity) + "|" + sid;
            using (SHA256 hash = SHA256.Create()) return "ARC6-SignIn-" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "");
        }

        private static object Call(object value, string name, params object[] args) {
            // OptionalParamBinding lets a caller leave out trailing optional COM parameters, as
            // Connect does by passing none.
            return value.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.OptionalParamBinding, null, value, args);
        }
        private static object Property(object value, string name) {
            return value.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, value, null);
        }
        private static void Release(object value) {
            // Accepts null, so finally blocks can release objects that were never obtained.
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }
        private static object Connect() {
            object service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            // If Connect fails, the new service object is released before the exception is
            // rethrown.
            try { Call(service, "Connect"); return service; } catch { Release(service); throw; }
        }
        public static bool Requested(string installation, string identity) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Preferences + @"\" + TaskName(installation, identity, Sid))) {
                // Reads the DWORD written by Set; a missing key or value counts as not requested.
                return key != null && Convert.ToInt32(key.GetValue("Enabled", 0)) == 1;
            }
        }
        public static bool RequestedAdministrator(string installation, string identity) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Preferences + @"\" + TaskName(installation, identity, Sid))) {
                return key != null && Convert.ToInt32(key.GetValue("Administrator", 0)) == 1;
            }
        }
        public static string Definition(string installation, string identity, string sid, bool runAsAdministrator = false) {
            string full = DirectoryPath(installation); string canonicalIdentity = Identity(identity);
            // Called only to validate the SID; the returned name is not used.
            TaskName(full, canonicalIdentity, sid);
            System.Xml.XmlDocument document = new System.Xml.XmlDocument { XmlResolver = null };
            System.Xml.XmlElement task = document.CreateElement("Task", TaskNamespace); task.SetAttribute("version", "1.2"); document.AppendChild(task);
            System.Action<System.Xml.XmlElement, string, string> child = (parent, name, text) => { System.Xml.XmlElement e = document.CreateElement(name, TaskNamespace); e.InnerText = text; parent.AppendChild(e); };
            System.Func<System.Xml.XmlElement, string, System.Xml.XmlElement> group = (parent, name) => { System.Xml.XmlElement e = document.CreateElement(name, TaskNamespace); parent.AppendChild(e); return e; };
            // The Description holds the marker, the canonical identity and the full path separated
            // by |, and these are the fields Owned later splits and compares.
            System.Xml.XmlElement info = group(task, "RegistrationInfo"); child(info, "Description", Marker + "|" + canonicalIdentity + "|" + full); child(info, "Source", Marker);
            System.Xml.XmlElement logon = group(group(task, "Triggers"), "LogonTrigger"); child(logon, "Enabled", "true"); child(logon, "UserId", sid);
            // Runs with the user's interactive token, and HighestAvailable is requested only when
            // administrator startup was asked for.
            System.Xml.XmlElement principal = group(group(task, "Principals"), "Principal"); principal.SetAttribute("id", "Operator"); child(principal, "UserId", sid); child(principal, "LogonType", "InteractiveToken"); child(principal, "RunLevel", runAsAdministrator ? "HighestAvailable" : "LeastPrivilege");
            // IgnoreNew stops a second instance from being started while one is still running, and
            // PT0S removes the execution time limit so the server is not stopped after a set time.
            System.Xml.XmlElement settings = group(task, "Settings"); child(settings, "MultipleInstancesPolicy", "IgnoreNew"); child(settings, "DisallowStartIfOnBatteries", "false"); child(settings, "StopIfGoingOnBatteries", "false"); child(settings, "StartWhenAvailable", "false"); child(settings, "ExecutionTimeLimit", "PT0S");
            // The installation path is quoted inside the arguments; DirectoryPath already refused
            // quotes and line breaks, so the path cannot end the quoting early.
            System.Xml.XmlElement actions = group(task, "Actions"); actions.SetAttribute("Context", "Operator"); System.Xml.XmlElement exec = group(actions, "Exec"); child(exec, "Command", LauncherPath(full)); child(exec, "Arguments", "--sign-in \"" + full + "\" " + canonicalIdentity); child(exec, "WorkingDirectory", full);
            return document.OuterXml;
        }
        private static System.Xml.XmlDocument Read(string xml) {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument { XmlResolver = null };
            // DTDs are prohibited, external resolution is off and input is capped at 262144
            // characters, so task XML read back from the scheduler is parsed under fixed limits.
            using (System.IO.StringReader input = new System.IO.StringReader(xml)) using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(input, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 262144 })) document.Load(reader);
            return document;
        }
        public static bool Owned(string xml, string name, string installation) {
            // Any exception, such as a rejected path, unreadable XML or a malformed identity
            // field, is caught and gives false.
            try {
                string full = DirectoryPath(installation);
                System.Xml.XmlDocument document = Read(xml);
                System.Xml.XmlNamespaceManager ns = new System.Xml.XmlNamespaceManager(document.NameTable); ns.AddNamespace("t", TaskNamespace);
                System.Func<string, string> value = path => { System.Xml.XmlNode node = document.SelectSingleNode(path, ns); return node == null ? null : node.InnerText; };
                string description = value("/t:Task/t:RegistrationInfo/t:Description"), user = value("/t:Task/t:Principals/t:Principal/t:UserId");
                if (value("/t:Task/t:RegistrationInfo/t:Source") != Marker || description == null) return false;
                string[] parts = description.Split(new[] { '|' });
                // The name must recompute from the path, the identity in the description and the
                // principal's user id. There must be exactly one action, and its command and
                // arguments must equal what Definition would write, so a change to any of these
                // makes the task foreign.
                return parts.Length == 3 && parts[0] == Marker && string.Equals(parts[2], full, StringComparison.OrdinalIgnoreCase) && name == TaskName(full, parts[1], user) && document.SelectNodes("/t:Task/t:Actions/*", ns).Count == 1
                    && string.Equals(value("/t:Task/t:Actions/t:Exec/t:Command"), LauncherPath(full), StringComparison.OrdinalIgnoreCase)
                    && value("/t:Task/t:Actions/t:Exec/t:Arguments") == "--sign-in \"" + full + "\" " + Identity(parts[1]);
            } catch { return false; }
        }
        public static void Set(string installation, string identity, bool enabled, bool runAsAdministrator = false) {
            string full = DirectoryPath(installation); string canonicalIdentity = Identity(identity), sid = WindowsIdentity.GetCurrent().User.Value, name = TaskName(full, canonicalIdentity, sid);
            // Administrator startup can only be enabled from a session whose token is in the
            // Administrators role.
            if (enabled && runAsAdministrator && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Enable administrator startup from an administrator session; Windows elevation is required.");
            // Enabling requires the server executable and then the launcher to exist and not be
            // reparse points; disabling skips these checks.
            if (enabled && !File.Exists(Path.Combine(full, "ArcServer.exe"))) throw new FileNotFoundException("The installed server executable is missing.");
            if (enabled && (File.GetAttributes(Path.Combine(full, "ArcServer.exe")) & FileAttributes.ReparsePoint) != 0) throw new IOException("Startup cannot use a linked executable.");
            string launcher = LauncherPath(full);
            if (enabled && !File.Exists(launcher)) throw new FileNotFoundException("Install or repair with current Setup before enabling sign-in startup.");
            if (enabled && (File.GetAttributes(launcher) & FileAttributes.ReparsePoint) != 0) throw new IOException("Startup cannot use a linked launcher.");
            object service = null, folder = null, found = null, replacement = null;
            try {
                service = Connect(); folder = Call(service, "GetFolder", "\\");
                // GetTask errors arrive wrapped in TargetInvocationException. The two listed
                // HRESULTs are taken as an absent task and leave found null, and any other error
                // propagates.
                try { found = Call(folder, "GetTask", name); } catch (System.Reflection.TargetInvocationException missing) { Exception inner = missing.InnerException ?? missing; if (inner.HResult != unchecked((int)0x80070002) && inner.HResult != unchecked((int)0x80070641)) throw; }
                // A task that fails Owned is neither replaced nor deleted; the caller must review
                // it first.
                if (found != null && !Owned((string)Property(found, "Xml"), name, full)) throw new InvalidDataException("The startup task has changed; review it in Task Scheduler before replacing it.");
                if (enabled) replacement = Call(folder, "RegisterTask", name, Definition(full, canonicalIdentity, sid, runAsAdministrator), 6, sid, null, 3, null);
                else if (found != null) Call(folder, "DeleteTask", name, 0);
                // The registry is written only after the scheduler call returns, so a scheduler
                // failure leaves the recorded request as it was; disabling leaves the
                // Administrator value unchanged.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Preferences + @"\" + name)) {
                    key.SetValue("Enabled", enabled ? 1 : 0, RegistryValueKind.DWord);
                    if (enabled) key.SetValue("Administrator", runAsAdministrator ? 1 : 0, RegistryValueKind.DWord);
                }
            } finally { Release(replacement); Release(found); Release(folder); Release(service); }
        }

        /// <summary>
        /// Does nothing unless the registry records the task as requested. An existing task that
        /// passes Owned is left as it is, one that fails Owned throws, and a missing task is
        /// re-registered with the recorded administrator choice.
        /// </summary>
        public static void RestoreRequested(string installation, string identity) {
            if (!Requested(installation, identity)) return;
            string name = TaskName(installation, identity, Sid);
            object service = null, folder = null, found = null;
            try {
                service = Connect(); folder = Call(service, "GetFolder", "\\");
                try { found = Call(folder, "GetTask", name); } catch (System.Reflection.TargetInvocationException missing) { Exception inner = missing.InnerException ?? missing; if (inner.HResult != unchecked((int)0x80070002) && inner.HResult != unchecked((int)0x80070641)) throw; }
                if (found != null) { if (!Owned((string)Property(found, "Xml"), name, installation)) throw new InvalidDataException("The startup task has changed; review it in Task Scheduler."); return; }
            } finally { Release(found); Release(folder); Release(service); }
            // Runs after the finally block has released the scheduler objects, and Set opens its
            // own connection.
            Set(installation, identity, true, RequestedAdministrator(installation, identity));
        }

        /// <summary>
        /// Deletes each root-folder task with the ARC6-SignIn- prefix that Owned accepts for this
        /// installation, whatever user or identity it was made for.
        /// </summary>
        public static void RemoveInstallationTasks(string installation) {
            string full = DirectoryPath(installation);
            object service = null, folder = null, tasks = null;
            try {
                service = Connect(); folder = Call(service, "GetFolder", "\\"); tasks = Call(folder, "GetTasks", 1);
                int count = Convert.ToInt32(Property(tasks, "Count"));
                var names = new System.Collections.Generic.List<string>();
                // The COM task collection is indexed from 1.
                for (int i = 1; i <= count; i++) {
                    object task = null;
                    try { task = tasks.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, tasks, new object[] { i }); string name = (string)Property(task, "Name"); if (name.StartsWith("ARC6-SignIn-", StringComparison.Ordinal) && Owned((string)Property(task, "Xml"), name, full)) names.Add(name); }
                    finally { Release(task); }
                }
                // Names are collected first and deleted only after the walk, so the collection is
                // not changed while it is being walked.
                foreach (string name in names) Call(folder, "DeleteTask", name, 0);
            } finally { Release(tasks); Release(folder); Release(service); }
        }
    }
}

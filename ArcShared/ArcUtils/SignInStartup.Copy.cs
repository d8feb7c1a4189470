/*
 * Manages one Windows Task Scheduler logon task per installation and user, through late-bound COM
 * calls on the Schedule.Service object. Task names are derived by hashing the normalized
 * directory, the instance GUID and the user SID, so the same inputs always give the same name.
 * Owned checks that a task's XML matches the shape Definition produces, and Set, RestoreRequested
 * and RemoveInstallationTasks rely on that check before replacing or deleting a task. Set records
 * the user's choice under HKCU, and RestoreRequested later uses that record to register the task
 * again when it is absent. Each COM object obtained is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace ArcShared.ArcUtils
{
/// <summary>Manages only the current user's privacy-preserving AR-Cluster logon Task Scheduler task.</summary>
public static class SignInStartup
{
    /// <summary>
    /// Written as the task Source and as the first Description field; Owned refuses any task
    /// without it.
    /// </summary>
    const string Marker = "AR-Cluster sign-in startup v1";
    /// <summary>
    /// Holds one HKCU subkey per task name, with Enabled and Administrator DWORD values.
    /// </summary>
    const string Preferences = @"Software\AR-Cluster\SignInStartup";
    const string TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Accepts only drive-letter paths and rejects %, UNC prefixes, quotes and line breaks. After
    /// normalization, "C:/Arc/" becomes "C:\Arc", while "C:\" trims to "C:" and fails the length
    /// check.
    /// </summary>
    static string DirectoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || path[1] != ':' ||
            (path[2] != '\\' && path[2] != '/') || path.Contains("%") || path.StartsWith(@"\\") ||
            path.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0) throw new ArgumentException("Use a local installation directory.");
        string result = Path.GetFullPath(path).TrimEnd('\\');
        if (result.Length < 4 || result[1] != ':' || result[2] != '\\' || result.Substring(3).Contains(":")) throw new ArgumentException("Use a local directory below a drive root.");
        // Walks up to the drive root, and any existing ancestor that is a reparse point rejects
        // the path.
        for (DirectoryInfo directory = new DirectoryInfo(result); directory != null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Startup cannot use linked installation directories.");
        return result;
    }
    /// <summary>
    /// For C:\Arc this gives C:\Arc.ARC6-maintenance\Setup\ARC6-SignIn-Launcher.exe; both the
    /// installation and the Setup directory pass DirectoryPath.
    /// </summary>
    public static string LauncherPath(string installation) { return Path.Combine(DirectoryPath(Path.Combine(DirectoryPath(installation) + ".ARC6-maintenance", "Setup")), "ARC6-SignIn-Launcher.exe"); }
    /// <summary>
    /// Normalizes to the lowercase hyphenated "D" form, so braced or uppercase GUID input yields
    /// the same task name; an empty GUID is refused.
    /// </summary>
    static string Identity(string id) { Guid parsed; if (!Guid.TryParse(id, out parsed) || parsed == Guid.Empty) throw new ArgumentException("Startup requires the installed server identity."); return parsed.ToString("D"); }
    /// <summary>
    /// Requires exactly three arguments, "--sign-in" at index 1 and a GUID at index 2 equal to a
    /// non-empty installed identity; index 0 is not inspected.
    /// </summary>
    public static bool AllowedLaunch(string[] arguments, Guid installedIdentity)
    { Guid supplied; return arguments != null && arguments.Length == 3 && arguments[1] == "--sign-in" && installedIdentity != Guid.Empty && Guid.TryParse(arguments[2], out supplied) && supplied == installedIdentity; }

    static string Sid { get { return WindowsIdentity.GetCurrent().User.Value; } }
    public static string TaskName(string installation, string identity, string sid)
    {
        // Constructing the identifier throws on a malformed SID string, so no name is ever
        // produced for one.
        new SecurityIdentifier(sid);
        // Upper-casing the directory makes paths that differ only in case hash to the same name.
        // BitConverter with the dashes removed gives 64 uppercase hex digits after the prefix.
        string material = DirectoryPath(installation).ToUpperInvariant() + "|" + Identity(identity) + "|" + sid;
        using (SHA256 sha = SHA256.Create())
            return "ARC6-SignIn-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "");
    }
    /// <summary>
    /// Invokes the member by name through COM late binding; OptionalParamBinding allows trailing
    /// optional parameters to be omitted.
    /// </summary>
    static object Call(object value, string name, params object[] args)
    { return value.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.OptionalParamBinding, null, value, args); }
    static object Property(object value, string name) { return value.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, value, null); }
    /// <summary>
    /// Releases only runtime-callable COM wrappers and accepts null, so finally blocks can pass
    /// slots that were never filled.
    /// </summary>
    static void Release(object value) { if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value)) System.Runtime.InteropServices.Marshal.ReleaseComObject(value); }
    static object Connect()
    {
        // Throws if the ProgID is not registered; Connect with no arguments targets the local
        // computer.
        Type type = Type.GetTypeFromProgID("Schedule.Service", true);
        object service = Activator.CreateInstance(type);
        object[] none = new object[0];
        try { Call(service, "Connect", none); return service; }
        catch { Release(service); throw; }
    }
    /// <summary>
    /// A missing subkey or Enabled value reads as not requested.
    /// </summary>
    public static bool Requested(string installation, string identity)
    {
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Preferences + @"\" + TaskName(installation, identity, Sid)))
            return key != null && Convert.ToInt32(key.GetValue("Enabled", 0)) == 1;
    }
    /// <summary>
    /// Set writes Administrator only when enabling, so disabling keeps the last chosen value for a
    /// later restore.
    /// </summary>
    public static bool RequestedAdministrator(string installation, string identity)
    {
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Preferences + @"\" + TaskName(installation, identity, Sid)))
            return key != null && Convert.ToInt32(key.GetValue("Administrator", 0)) == 1;
    }

    public static string Definition(string installation, string identity, string sid, bool runAsAdministrator = false)
    {
        string directory = DirectoryPath(installation);
        string instance = Identity(identity);
        // The returned name is discarded; the call validates the directory, identity and SID
        // together before any XML is built.
        TaskName(directory, instance, sid);
        XmlDocument document = new XmlDocument { XmlResolver = null };
        XmlElement task = document.CreateElement("Task", TaskNamespace); task.SetAttribute("version", "1.2"); document.AppendChild(task);
        Action<XmlElement, string, string> add = delegate(XmlElement parent, string name, string text)
        { XmlElement child = document.CreateElement(name, TaskNamespace); child.InnerText = text; parent.AppendChild(child); };
        Func<XmlElement, string, XmlElement> group = delegate(XmlElement parent, string name)
        { XmlElement child = document.CreateElement(name, TaskNamespace); parent.AppendChild(child); return child; };
        // Owned later splits Description on '|' and expects exactly the marker, the instance and
        // the directory back.
        XmlElement registration = group(task, "RegistrationInfo"); add(registration, "Description", Marker + "|" + instance + "|" + directory); add(registration, "Source", Marker);
        XmlElement trigger = group(group(task, "Triggers"), "LogonTrigger"); add(trigger, "Enabled", "true"); add(trigger, "UserId", sid);
        // The logon trigger and the principal use the same SID, and the action runs in that
        // principal's interactive token.
        XmlElement principal = group(group(task, "Principals"), "Principal"); principal.SetAttribute("id", "Operator"); add(principal, "UserId", sid); add(principal, "LogonType", "InteractiveToken"); add(principal, "RunLevel", runAsAdministrator ? "HighestAvailable" : "LeastPrivilege");
        // PT0S removes the execution time limit, and IgnoreNew keeps a second logon from starting
        // another copy while one is running.
        XmlElement settings = group(task, "Settings"); add(settings, "MultipleInstancesPolicy", "IgnoreNew"); add(settings, "DisallowStartIfOnBatteries", "false"); add(settings, "StopIfGoingOnBatteries", "false"); add(settings, "StartWhenAvailable", "false"); add(settings, "ExecutionTimeLimit", "PT0S");
        XmlElement actions = group(task, "Actions"); actions.SetAttribute("Context", "Operator"); XmlElement exec = group(actions, "Exec"); add(exec, "Command", LauncherPath(directory)); add(exec, "Arguments", "--sign-in \"" + directory + "\" " + instance); add(exec, "WorkingDirectory", directory);
        return document.OuterXml;
    }
    static XmlDocument Read(string xml)
    {
        // DTDs are prohibited, no resolver is set and input is capped at 262144 characters; a
        // violation throws, which Owned turns into false.
        XmlDocument document = new XmlDocument { XmlResolver = null }; using (StringReader text = new StringReader(xml))
        { XmlReaderSettings settings = new XmlReaderSettings(); settings.DtdProcessing = DtdProcessing.Prohibit; settings.XmlResolver = null; settings.MaxCharactersInDocument = 262144; using (XmlReader reader = XmlReader.Create(text, settings)) document.Load(reader); }
        return document;
    }
    public static bool Owned(string xml, string name, string installation)
    {
        try
        {
            string directory = DirectoryPath(installation);
            XmlDocument document = Read(xml); XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable); ns.AddNamespace("t", TaskNamespace);
            Func<string, string> text = delegate(string path) { XmlNode node = document.SelectSingleNode(path, ns); return node == null ? null : node.InnerText; };
            string description = text("/t:Task/t:RegistrationInfo/t:Description"); string userId = text("/t:Task/t:Principals/t:Principal/t:UserId");
            if (text("/t:Task/t:RegistrationInfo/t:Source") != Marker || description == null) return false;
            // The name must equal the hash of the directory, the Description identity and the
            // principal UserId. A task moved to another SID or renamed therefore fails, as does
            // one with any extra action or a different command or argument string.
            string[] pieces = description.Split('|'); return pieces.Length == 3 && pieces[0] == Marker && string.Equals(pieces[2], directory, StringComparison.OrdinalIgnoreCase) && name == TaskName(directory, pieces[1], userId) && document.SelectNodes("/t:Task/t:Actions/*", ns).Count == 1 && string.Equals(text("/t:Task/t:Actions/t:Exec/t:Command"), LauncherPath(directory), StringComparison.OrdinalIgnoreCase) && text("/t:Task/t:Actions/t:Exec/t:Arguments") == "--sign-in \"" + directory + "\" " + Identity(pieces[1]);
        }
        catch { return false; }
    }
    public static void Set(string installation, string identity, bool enabled, bool runAsAdministrator = false)
    {
        string directory = DirectoryPath(installation); string instance = Identity(identity); string sid = Sid; string name = TaskName(directory, instance, sid);
        // Every check up to the launcher applies only when enabling; disabling needs no
        // executable, launcher or elevation.
        if (enabled && runAsAdministrator && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Enable administrator startup from an administrator session; Windows elevation is required.");
        if (enabled && !File.Exists(Path.Combine(directory, "ArcServer.exe"))) throw new FileNotFoundException("The installed server executable is missing.");
        if (enabled && (File.GetAttributes(Path.Combine(directory, "ArcServer.exe")) & FileAttributes.ReparsePoint) != 0) throw new IOException("Startup cannot use a linked executable.");
        string launcher = LauncherPath(directory);
        if (enabled && !File.Exists(launcher)) throw new FileNotFoundException("Install or repair with current Setup before enabling sign-in startup.");
        if (enabled && (File.GetAttributes(launcher) & FileAttributes.ReparsePoint) != 0) throw new IOException("Startup cannot use a linked launcher.");
        // The slots start null so the finally block releases only the objects that were actually
        // obtained.
        object service = null, folder = null, existing = null, registered = null;
        try
        {
            service = Connect(); folder = Call(service, "GetFolder", @"\"); object[] query = new object[] { name };
            try { existing = Call(folder, "GetTask", query); }
            catch (System.Reflection.TargetInvocationException failure) { Exception inner = failure.InnerException ?? failure; if (inner.HResult != unchecked((int)0x80070002) && inner.HResult != unchecked((int)0x80041309)) throw; }
            // An existing task that fails Owned is neither replaced nor deleted.
            if (existing != null && !Owned((string)Property(existing, "Xml"), name, directory)) throw new InvalidDataException("The startup task has changed; review it in Task Scheduler before replacing it.");
            // Value 6 creates or updates the stable task; logon type 3 runs it with that user's interactive token.
            // The registered user principal must also be the exact SID owning the task.
            if (enabled) registered = Call(folder, "RegisterTask", name, Definition(directory, instance, sid, runAsAdministrator), 6, sid, null, 3, null);
            else if (existing != null) Call(folder, "DeleteTask", name, 0);
            // The registry is updated only after the task call succeeds, so a failed registration
            // leaves the recorded preference unchanged.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Preferences + @"\" + name))
            { key.SetValue("Enabled", enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord); if (enabled) key.SetValue("Administrator", runAsAdministrator ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord); }
        }
        finally { Release(registered); Release(existing); Release(folder); Release(service); }
    }
    public static void RestoreRequested(string installation, string identity)
    {
        // Does nothing unless the user recorded Enabled=1 for this name.
        if (!Requested(installation, identity)) return;
        string name = TaskName(installation, identity, Sid);
        object service = null, folder = null, current = null;
        try
        {
            service = Connect(); folder = Call(service, "GetFolder", @"\"); object[] query = new object[] { name };
            try { current = Call(folder, "GetTask", query); }
            catch (System.Reflection.TargetInvocationException failure) { Exception inner = failure.InnerException ?? failure; if (inner.HResult != unchecked((int)0x80070002) && inner.HResult != unchecked((int)0x80041309)) throw; }
            // An unrelated same-named task would leave the operator without the requested startup entry.
            if (current != null) { if (!Owned((string)Property(current, "Xml"), name, installation)) throw new InvalidDataException("The startup task has changed; review it in Task Scheduler."); return; }
        }
        finally { Release(current); Release(folder); Release(service); }
        // Runs after the finally block, so this connection is released before Set opens its own
        // and repeats every check.
        Set(installation, identity, true, RequestedAdministrator(installation, identity));
    }
    public static void RemoveInstallationTasks(string installation)
    {
        string directory = DirectoryPath(installation); object service = null, folder = null, tasks = null;
        try
        {
            // GetTasks(1) includes hidden tasks, and the Item collection is 1-based, hence index 1
            // through Count.
            service = Connect(); folder = Call(service, "GetFolder", @"\"); tasks = Call(folder, "GetTasks", 1); int count = Convert.ToInt32(Property(tasks, "Count"));
            List<string> names = new List<string>();
            for (int index = 1; index <= count; index++)
            {
                // The prefix test screens names cheaply before Owned, which matches the directory
                // against tasks of any user SID.
                object item = null; try { item = tasks.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, tasks, new object[] { index }); string candidate = (string)Property(item, "Name"); if (candidate.StartsWith("ARC6-SignIn-", StringComparison.Ordinal) && Owned((string)Property(item, "Xml"), candidate, directory)) names.Add(candidate); }
                finally { Release(item); }
            }
            // Deletion waits until enumeration is finished, so the collection being iterated is
            // never changed.
            foreach (string candidate in names) Call(folder, "DeleteTask", candidate, 0);
        }
        finally { Release(tasks); Release(folder); Release(service); }
    }
}
}

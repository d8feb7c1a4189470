/*
 * Checks a sign-in request from the command line and, if every check passes, starts ArcServer.exe
 * from the given install root with the same sign-in id. Any failed check or thrown exception ends
 * with exit code 2, and success with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using ArcShared.ArcUtils;
namespace Arc6Startup {
internal static class SignInLauncher {
[STAThread]
static int Main(string[] args) {
    try {
        Guid signInId;
        // The arguments must be exactly --sign-in, an install root and a non-empty GUID.
        if (args.Length != 3 || !string.Equals(args[0], "--sign-in", StringComparison.Ordinal) || !Guid.TryParse(args[2], out signInId) || signInId == Guid.Empty) return 2;
        string root = Path.GetFullPath(args[1]).TrimEnd('\\');
        if (!SignInStartup.Requested(root, signInId.ToString("D"))) return 2;
        string server = Path.Combine(root, "ArcServer.exe");
        Version serverVersion;
        // The server binary must exist and report a file version of at least 6.6.141.0.
        if (!File.Exists(server) || !Version.TryParse(FileVersionInfo.GetVersionInfo(server).FileVersion, out serverVersion) || serverVersion < new Version(6, 6, 141, 0)) return 2;
        string configRoot = ServerDataBinding.ResolveInstallation(root, ServerDataPaths.DefaultProgramDataRoot()).ConfigRoot;
        string configFile = Path.Combine(configRoot, "ArcServerCfg.xml");
        XmlDocument document = new XmlDocument { XmlResolver = null };
        using (XmlReader reader = XmlReader.Create(configFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16 * 1024 * 1024 })) document.Load(reader);
        XmlNode serverIdNode = document.SelectSingleNode("/ArcServer/ServerIdentity/Id");
        Guid configuredIdentity;
        // The sign-in id must equal the server identity stored in the resolved configuration.
        if (serverIdNode == null || !Guid.TryParse(serverIdNode.InnerText, out configuredIdentity) || configuredIdentity != signInId) return 2;
        // The lease is taken and released at once, so if it cannot be acquired the exception leads
        // to exit code 2 before the server starts.
        using (InstallationLease.AcquireForRuntime(root)) {
        }
        Process.Start(new ProcessStartInfo(server, "--sign-in " + signInId.ToString("D")) { UseShellExecute = false, WorkingDirectory = root });
        return 0;
    } catch (Exception) { return 2; }
}
}
}

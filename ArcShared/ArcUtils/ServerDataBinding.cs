/*
 * Works out where an ARC6 instance keeps its configuration, database, logs and other data,
 * choosing between two layouts. ServerDataPaths builds either the legacy layout, with everything
 * inside the installation folder, or the ProgramData layout under AR-Cluster\Instances\<instance
 * id>, after validating directories and instance ids. ServerDataBinding picks the ProgramData
 * layout only when a binding record sits in the installation folder and an owner record in the
 * instance folder agrees with it on instance id, installation path and migration id. It also
 * validates migration destination records and points a staged log4net policy at the instance log
 * folder.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Xml;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Normalises runtime data paths for both legacy paths and ProgramData.
    /// A ProgramData instance id is exactly the licensed callsign.
    /// </summary>
    public sealed class ServerDataPaths
    {
        /// <summary>
        /// Absolute installation folder without a trailing separator, as returned by FullDirectory.
        /// Both layouts keep it.
        /// </summary>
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
        /// <summary>
        /// True for the ProgramData layout. ServerDataBinding and ServerDataConnectionStrings
        /// refuse some operations or change their result based on this flag.
        /// </summary>
        public bool UsesProgramData { get; private set; }

        private ServerDataPaths()
        {
        }

        /// <summary>
        /// One or more upper-case letters or digits, optionally followed by a single hyphen and
        /// another such run. "W1AW-2" matches, while "W1AW-", "-W1AW" and "A-B-C" do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex InstancePattern =
            new System.Text.RegularExpressions.Regex(
                "^[A-Z0-9]+(?:-[A-Z0-9]+)?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Canonicalises an instance id by trimming and upper-casing it. It then rejects ids that
        /// are empty, longer than 32 characters, off the pattern, or a reserved Windows device
        /// name, since the id becomes a folder name under ProgramData. For example, " w1aw-2 "
        /// returns "W1AW-2", while "com1" upper-cases to "COM1" and is refused. Callers compare the
        /// result with the input to test whether a value is already canonical.
        /// </summary>
        public static string NormalizeInstanceId(string value)
        {
            var id = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (id.Length == 0 || id.Length > 32 || !InstancePattern.IsMatch(id)
                || System.Text.RegularExpressions.Regex.IsMatch(id,
                    "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                throw new ArgumentException("Instance id must be a callsign-style value containing letters, digits and one optional hyphen.", "value");
            return id;
        }

        /// <summary>
        /// Builds the layout in which all data lives inside the installation folder. The instance
        /// and database roots are the installation folder itself, and most data folders sit under
        /// Cfg. The instance id is validated and stored but appears in no path.
        /// </summary>
        public static ServerDataPaths Legacy(string installRoot, string instanceId)
        {
            var root = FullDirectory(installRoot, "installRoot");
            return new ServerDataPaths
            {
                InstallRoot = root,
                InstanceId = NormalizeInstanceId(instanceId),
                InstanceRoot = root,
                ConfigRoot = Path.Combine(root, "Cfg"),
                DatabaseRoot = root,
                LogRoot = Path.Combine(root, "Logs"),
                LogPolicyPath = Path.Combine(root, "Cfg", "Libs", "ArcServerLog4net.xml"),
                SetupDataRoot = Path.Combine(root, "Cfg", "Setup"),
                LoginDataRoot = Path.Combine(root, "Cfg", "Login"),
                DownloadRoot = Path.Combine(root, "Cfg", "Downloads"),
                CallbookRoot = Path.Combine(root, "Cfg", "UsVeCallbook"),
                UpgradeHistoryRoot = Path.Combine(root, "Cfg", "UpgradeHistory"),
                WebProjectionRoot = Path.Combine(root, "WebProjection"),
                UsesProgramData = false
            };
        }

        /// <summary>
        /// Builds the layout under &lt;programData&gt;\AR-Cluster\Instances\&lt;id&gt;. For a
        /// programDataRoot of C:\ProgramData and id w1aw, DatabaseRoot becomes
        /// C:\ProgramData\AR-Cluster\Instances\W1AW\Database. The installation folder is kept only
        /// as InstallRoot; no other path depends on it.
        /// </summary>
        public static ServerDataPaths ProgramData(string installRoot, string programDataRoot, string instanceId)
        {
            var root = FullDirectory(installRoot, "installRoot");
            var programData = FullDirectory(programDataRoot, "programDataRoot");
            var id = NormalizeInstanceId(instanceId);
            var instance = Path.Combine(programData, "AR-Cluster", "Instances", id);
            return new ServerDataPaths
            {
                InstallRoot = root,
                InstanceId = id,
                InstanceRoot = instance,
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

        /// <summary>
        /// Returns the common application data folder, which is C:\ProgramData on a default Windows
        /// installation.
        /// </summary>
        public static string DefaultProgramDataRoot()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Accepts only an absolute directory path and returns its full form without trailing
        /// separators. Drive-relative "C:ARC6", bare "C:", root-relative "\ARC6", relative "ARC6"
        /// and "\\?\" or "\\.\" device forms are refused before GetFullPath could turn them into
        /// some other location.
        /// </summary>
        private static string FullDirectory(string value, string parameter)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Directory is required.", parameter);
            // Reject root-relative/current-drive syntax and Win32 device-prefixed
            // forms before GetFullPath can normalise them into another location.
            // Off Windows (Mono) a path rooted at "/" is absolute, so only there it passes this test.
            var unixAbsolute = Environment.OSVersion.Platform != PlatformID.Win32NT && value.StartsWith("/", StringComparison.Ordinal);
            if ((!unixAbsolute && (Path.GetPathRoot(value) == "\\" || Path.GetPathRoot(value) == "/")) ||
                !Path.IsPathRooted(value) ||
                value.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                value.StartsWith(@"\\.\", StringComparison.Ordinal) ||
                (value.Length >= 2 && value[1] == ':' && (value.Length < 3 || (value[2] != '\\' && value[2] != '/'))))
                throw new ArgumentException("An absolute directory is required.", parameter);
            // After normalising, any root is refused. "C:\" becomes "C:", and "\\server\share"
            // equals its own path root, so both throw; on Mono, "/" trims to an empty string.
            var full = Path.GetFullPath(value)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (full.Length == 0 || string.Equals(
                Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                full, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("A drive root is not a valid ARC6 directory.", parameter);
            return full;
        }
    }

    /// <summary>Reads and validates the installation-to-data binding records.</summary>
    public static class ServerDataBinding
    {
        /// <summary>
        /// File names of the three records. The binding is read from the installation folder, and
        /// the owner and migration destination records from the instance folder.
        /// </summary>
        public const string BindingFileName = "Arc6DataBinding.xml";
        public const string OwnerFileName = "Arc6DataOwner.xml";
        public const string MigrationDestinationFileName = "Arc6MigrationDestination.xml";

        /// <summary>
        /// Upper bound used by Read, applied in bytes to the file length and in characters to the
        /// parser.
        /// </summary>
        private const long BindingFileLimit = 8192;

        /// <summary>
        /// Rewrites the log4net application log target of a staged runtime policy
        /// so that it points into the instance log folder.
        /// </summary>
        public static bool RebaseStagedLogPolicy(ServerDataPaths paths, string stagedPolicy)
        {
            // A legacy layout is refused, so the rewritten target always lies under the instance
            // folder.
            if (!paths.UsesProgramData)
                throw new InvalidDataException("Rebasing the log policy requires a bound ProgramData installation.");

            // Preserve the appender order, formatting, markup and line
            // endings while replacing only the file value.
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            // DTDs are prohibited and no resolver is set, so loading the policy cannot pull in
            // external entities or files.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (var reader = XmlReader.Create(stagedPolicy, settings))
                document.Load(reader);
            // Exactly one matching file attribute is required. None, or several from duplicate
            // appenders of that name, makes the policy invalid.
            var matches = document.SelectNodes("/log4net/appender[@name='RollingLogFileAppender']/file/@value");
            if (matches.Count != 1)
                throw new InvalidDataException("ARC6 logging policy must contain one application log file target.");
            var attribute = matches[0];
            var target = Path.Combine(paths.LogRoot, "ArcServer.log");
            // Returns false without saving when the value already matches ignoring case, so an
            // already rebased file is left unchanged. Otherwise the staged file is overwritten in
            // place and true is returned. For a LogRoot of
            // C:\ProgramData\AR-Cluster\Instances\W1AW\Logs, the value becomes that folder plus
            // \ArcServer.log.
            if (string.Equals(attribute.Value, target, StringComparison.OrdinalIgnoreCase))
                return false;
            attribute.Value = target;
            document.Save(stagedPolicy);
            return true;
        }

        /// <summary>
        /// Checks that a ProgramData layout was prepared as the migration destination for the given
        /// identity. identityCall must already be canonical. A lower-case but valid value fails the
        /// comparison with InvalidDataException, while a malformed one makes NormalizeInstanceId
        /// throw ArgumentException. A missing destination record is reported as
        /// InvalidDataException, with the original exception inside.
        /// </summary>
        public static void RequireMigrationDestination(
            ServerDataPaths paths,
            string identityCall,
            Guid identityId)
        {
            if (paths == null || !paths.UsesProgramData)
                throw new InvalidDataException("Machine migration requires a fresh ProgramData installation.");
            if (string.IsNullOrWhiteSpace(identityCall) ||
                ServerDataPaths.NormalizeInstanceId(identityCall) != identityCall ||
                identityId == Guid.Empty)
                throw new InvalidDataException("The migration destination identity is invalid.");
            Record record;
            try
            {
                record = Read(
                    Path.Combine(paths.InstanceRoot, MigrationDestinationFileName),
                    "Arc6MigrationDestination",
                    false);
            }
            catch (FileNotFoundException ex)
            {
                throw new InvalidDataException("Machine migration requires a destination created by a clean ARC6 Setup.", ex);
            }
            // The record is checked against a legacy view of the same installation and id. Its
            // installRoot must equal InstallRoot ignoring case, and its instanceId must equal
            // InstanceId exactly.
            ValidateIdentity(record, ServerDataPaths.Legacy(paths.InstallRoot, paths.InstanceId));
            // The migration id and callsign must then match the caller's values, so a destination
            // prepared for another identity is refused even on the right installation.
            if (record.MigrationId != identityId ||
                !string.Equals(record.InstanceId, identityCall, StringComparison.Ordinal))
                throw new InvalidDataException("The clean migration destination identity no longer matches this node.");
        }

        /// <summary>
        /// Resolves an installation's layout without knowing its callsign. With no binding file, it
        /// returns the legacy layout with instance id ARC6. Otherwise the callsign comes from the
        /// binding, which is checked only against this installation folder. The owner record in the
        /// instance folder must then agree on installation path, callsign and migration id.
        /// </summary>
        public static ServerDataPaths ResolveInstallation(string installRoot, string programDataRoot)
        {
            // Validates installRoot and yields its normalised form, used to locate the binding
            // file.
            var provisional = ServerDataPaths.Legacy(installRoot, "ARC6");
            var bindingPath = Path.Combine(provisional.InstallRoot, BindingFileName);
            var record = Read(bindingPath, "Arc6DataBinding", true);
            if (record == null) return provisional;
            var legacy = ServerDataPaths.Legacy(provisional.InstallRoot, record.InstanceId);
            ValidateIdentity(record, legacy);
            var paths = ServerDataPaths.ProgramData(legacy.InstallRoot, programDataRoot, record.InstanceId);
            // Refuses an instance folder reached through a junction or link at any level, before
            // its owner record is opened.
            RejectReparseAncestors(paths.InstanceRoot);
            // The owner record is required; if it is missing, FileNotFoundException propagates to
            // the caller.
            var owner = Read(Path.Combine(paths.InstanceRoot, OwnerFileName), "Arc6DataOwner", false);
            ValidateIdentity(owner, legacy);
            // Binding and owner must carry the same migration id. This ties the installation to
            // one particular data folder, not just any folder with the same callsign.
            if (owner.MigrationId != record.MigrationId)
                throw new InvalidDataException("ARC6 data ownership does not match the installation binding.");
            return paths;
        }

        /// <summary>
        /// Like ResolveInstallation, but the caller supplies the licensed callsign and the binding
        /// must name that same callsign. A mismatch throws instead of falling back. Without a
        /// binding file, the legacy layout for that callsign is returned.
        /// </summary>
        public static ServerDataPaths Resolve(string installRoot, string programDataRoot, string licensedCall)
        {
            var legacy = ServerDataPaths.Legacy(installRoot, licensedCall);
            var bindingPath = Path.Combine(legacy.InstallRoot, BindingFileName);
            var record = Read(bindingPath, "Arc6DataBinding", true);
            if (record == null) return legacy;
            ValidateIdentity(record, legacy);

            // Uses the binding's id, which ValidateIdentity has just shown to equal the normalised
            // callsign.
            var paths = ServerDataPaths.ProgramData(legacy.InstallRoot, programDataRoot, record.InstanceId);
            RejectReparseAncestors(paths.InstanceRoot);
            var owner = Read(Path.Combine(paths.InstanceRoot, OwnerFileName), "Arc6DataOwner", false);
            ValidateIdentity(owner, legacy);
            if (owner.MigrationId != record.MigrationId)
                throw new InvalidDataException("ARC6 data ownership does not match the installation binding.");
            return paths;
        }

        /// <summary>
        /// Compares a record with the expected identity. The instance id is compared exactly, since
        /// both sides are canonical upper-case, and the installation path ignoring case.
        /// </summary>
        private static void ValidateIdentity(Record record, ServerDataPaths legacy)
        {
            if (!string.Equals(record.InstanceId, legacy.InstanceId, StringComparison.Ordinal) ||
                !string.Equals(record.InstallRoot, legacy.InstallRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ARC6 data is bound to a different installation or licensed callsign.");
        }

        /// <summary>
        /// Walks from the given folder up to its root and throws if any level is a reparse point.
        /// File.GetAttributes throws when a level does not exist, so the instance folder must
        /// already exist.
        /// </summary>
        private static void RejectReparseAncestors(string path)
        {
            for (var directory = new System.IO.DirectoryInfo(path); directory != null; directory = directory.Parent)
            {
                if ((System.IO.File.GetAttributes(directory.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("ARC6 data binding cannot use a redirected directory.");
            }
        }

        /// <summary>
        /// Reads one record file. A missing file yields null when allowAbsent is set and rethrows
        /// FileNotFoundException otherwise. A missing parent folder is not caught and throws
        /// DirectoryNotFoundException in both cases.
        /// </summary>
        private static Record Read(string path, string element, bool allowAbsent)
        {
            FileStream stream;
            try
            {
                // Read sharing lets other readers in but keeps writers and deleters out while the
                // record is checked and parsed.
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException)
            {
                if (allowAbsent) return null;
                throw;
            }
            using (stream)
            {
                // Size is checked before parsing, so an oversized file is refused without being
                // read.
                if (stream.Length > BindingFileLimit)
                    throw new InvalidDataException("ARC6 data binding is too large.");
                // Because the stream is open without delete sharing, the file cannot be renamed or
                // replaced between this check and the parse.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("ARC6 data binding cannot be a redirected file.");
                // Whitespace is ignored, so line breaks and indentation around the element do not
                // count as content.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = BindingFileLimit,
                    IgnoreWhitespace = true
                };
                using (var reader = XmlReader.Create(stream, settings))
                {
                    reader.MoveToContent();
                    // The root element must have the expected name, no namespace, exactly four
                    // attributes and version "1". The other three expected attributes are
                    // instanceId, installRoot and migrationId; any of them that is missing reads
                    // back as null and fails below.
                    if (reader.NodeType != XmlNodeType.Element || reader.Name != element ||
                        reader.NamespaceURI.Length != 0 ||
                        reader.AttributeCount != 4 || reader.GetAttribute("version") != "1")
                        throw new InvalidDataException("Unsupported ARC6 data binding format.");
                    var id = reader.GetAttribute("instanceId");
                    var root = reader.GetAttribute("installRoot");
                    Guid migrationId;
                    // The "D" format demands the hyphenated 36-character form, such as
                    // 3f2504e0-4f89-11d3-9a0c-0305e82c3301. Braced or unhyphenated forms are
                    // refused, and so is Guid.Empty.
                    if (!Guid.TryParseExact(reader.GetAttribute("migrationId"), "D", out migrationId) ||
                        migrationId == Guid.Empty)
                        throw new InvalidDataException("ARC6 data binding requires a migration identity.");
                    // The id must already be canonical: "w1aw" normalises to "W1AW" and is
                    // refused, while a null or malformed id makes NormalizeInstanceId throw
                    // ArgumentException.
                    if (ServerDataPaths.NormalizeInstanceId(id) != id)
                        throw new InvalidDataException("ARC6 data binding identity is not canonical.");
                    // installRoot must be stored in its own normalised form. "C:\ARC6\" normalises
                    // to "C:\ARC6" and is refused, and so is any value FullDirectory rejects.
                    var canonical = ServerDataPaths.Legacy(root, id);
                    if (!string.Equals(canonical.InstallRoot, root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("ARC6 data binding installation path is not canonical.");
                    // The element must be empty. For <X .../>, ReadStartElement already moves past
                    // it; for <X ...></X>, the end tag is consumed here. Any child node or text,
                    // or any further content after the root, leaves the reader on content and is
                    // refused.
                    reader.ReadStartElement(element);
                    if (reader.NodeType == XmlNodeType.EndElement) reader.ReadEndElement();
                    if (reader.MoveToContent() != XmlNodeType.None)
                        throw new InvalidDataException("Unexpected content in ARC6 data binding.");
                    return new Record { InstanceId = id, InstallRoot = canonical.InstallRoot, MigrationId = migrationId };
                }
            }
        }

        /// <summary>
        /// Holds the three validated values of a record; InstallRoot is the normalised form.
        /// </summary>
        private sealed class Record
        {
            public string InstanceId;
            public string InstallRoot;
            public Guid MigrationId;
        }
    }
}

/*
 * Records in an update kit folder which installation produced the kit, and reads that record back
 * only if it still fits this machine and an existing installation. Write takes the kit folder and
 * the installation root, and requires ArcServer.exe to be present there. It writes schema 2 with
 * process id and UTC start ticks when the current process is that installation's ArcServer.exe,
 * and otherwise writes schema 1 with only machine and folder. ReadInstance checks the file's shape
 * strictly and returns null on any mismatch or expected I/O or XML failure. Read reduces that
 * result to the installation path.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Arc6Update
{
    internal static class UpdateOrigin
    {
        internal const string FileName = "UPDATE-ORIGIN.xml";

        internal static void Write(string kit, string installation)
        {
            // Trailing backslashes are trimmed so the stored root matches ReadInstance's own
            // canonical-form check; for example "C:\Arc\" is stored as "C:\Arc".
            string root = Path.GetFullPath(installation).TrimEnd('\\');
            if (!File.Exists(Path.Combine(root, "ArcServer.exe")))
                throw new InvalidDataException("The downloading installation is no longer present.");
            Process currentProcess = Process.GetCurrentProcess();
            // A case-insensitive comparison of the running executable's full path with the
            // installation's ArcServer.exe decides whether process details are written.
            bool runningFromInstallation = string.Equals(
                Path.GetFullPath(currentProcess.MainModule.FileName),
                Path.Combine(root, "ArcServer.exe"),
                StringComparison.OrdinalIgnoreCase);
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(kit, FileName), settings))
            {
                writer.WriteStartElement("Arc6UpdateOrigin");
                // ReadInstance expects exactly four child elements for schema "2" and two for
                // schema "1", so this attribute must agree with the branch below.
                writer.WriteAttributeString("schema", runningFromInstallation ? "2" : "1");
                writer.WriteElementString("Machine", Environment.MachineName);
                writer.WriteElementString("Installation", root);
                if (runningFromInstallation)
                {
                    // Invariant formatting gives plain digits, which ReadInstance parses with
                    // NumberStyles.None, so no signs or separators are allowed.
                    writer.WriteElementString("ProcessId",
                        currentProcess.Id.ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("StartedUtcTicks",
                        currentProcess.StartTime.ToUniversalTime().Ticks
                            .ToString(CultureInfo.InvariantCulture));
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns only the installation folder, or null whenever ReadInstance rejects the file or
        /// cannot read it.
        /// </summary>
        internal static string Read(string kit)
        {
            Instance instance = ReadInstance(kit);
            return instance == null ? null : instance.Installation;
        }

        internal static Instance ReadInstance(string kit)
        {
            string path = Path.Combine(kit, FileName);
            // A missing file means no origin and returns null rather than throwing.
            if (!File.Exists(path)) return null;
            try
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                // DTDs are refused and documents over 4096 characters fail to load; both raise
                // XmlException, which the catch below turns into null.
                XmlReaderSettings xmlSettings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 4096 };
                using (XmlReader reader = XmlReader.Create(path, xmlSettings))
                    document.Load(reader);
                XmlElement root = document.DocumentElement;
                // The root may carry only the schema attribute and must have exactly the child
                // count for its schema. Machine and Installation must come first, without
                // attributes, and Machine must equal this computer's name ignoring case, so a kit
                // from another machine reads as null.
                if (root == null || root.Name != "Arc6UpdateOrigin" || root.Attributes.Count != 1 ||
                    (root.GetAttribute("schema") != "1" && root.GetAttribute("schema") != "2") ||
                    root.ChildNodes.Count != (root.GetAttribute("schema") == "2" ? 4 : 2) ||
                    root.ChildNodes[0].Name != "Machine" ||
                    root.ChildNodes[1].Name != "Installation" ||
                    root.ChildNodes[0].Attributes.Count != 0 || root.ChildNodes[1].Attributes.Count != 0 ||
                    !string.Equals(root.ChildNodes[0].InnerText, Environment.MachineName,
                        StringComparison.OrdinalIgnoreCase)) return null;
                string installation = root.ChildNodes[1].InnerText;
                // The path must look like "C:\Arc": a letter, a colon, a backslash and more
                // characters, with none of ? * | % and no further colon. It must already be in
                // full canonical form without a trailing backslash, so "C:\Arc\" and "C:\a\..\Arc"
                // fail, and it must contain ArcServer.exe.
                if (installation.Length < 4 || installation[1] != ':' || installation[2] != '\\' ||
                    !char.IsLetter(installation[0]) ||
                    installation.IndexOfAny(new[] { '?', '*', '|', '%' }) >= 0 ||
                    installation.Substring(2).IndexOf(':') >= 0 ||
                    !string.Equals(installation, Path.GetFullPath(installation).TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(Path.Combine(installation, "ArcServer.exe"))) return null;
                Instance instance = new Instance { Installation = installation };
                // For schema 2, ProcessId and StartedUtcTicks must follow in that order, without
                // attributes, as positive digit-only numbers; any failure nulls the whole record
                // rather than falling back to schema 1.
                if (root.GetAttribute("schema") == "2")
                {
                    int processId; long started;
                    if (root.ChildNodes[2].Name != "ProcessId" || root.ChildNodes[3].Name != "StartedUtcTicks" ||
                        root.ChildNodes[2].Attributes.Count != 0 || root.ChildNodes[3].Attributes.Count != 0 ||
                        !int.TryParse(root.ChildNodes[2].InnerText, NumberStyles.None,
                            CultureInfo.InvariantCulture, out processId) || processId <= 0 ||
                        !long.TryParse(root.ChildNodes[3].InnerText, NumberStyles.None,
                            CultureInfo.InvariantCulture, out started) || started <= 0) return null;
                    instance.ProcessId = processId; instance.StartedUtcTicks = started;
                }
                return instance;
            }
            catch (Exception problem)
            {
                // Only these failure kinds become null; any other exception propagates to the
                // caller.
                if (problem is IOException || problem is UnauthorizedAccessException || problem is XmlException ||
                    problem is ArgumentException || problem is NotSupportedException) return null;
                throw;
            }
        }

        /// <summary>
        /// Result of ReadInstance; ProcessId and StartedUtcTicks stay 0 for schema 1 records.
        /// </summary>
        internal sealed class Instance
        {
            internal string Installation;
            internal int ProcessId;
            internal long StartedUtcTicks;
        }
    }
}

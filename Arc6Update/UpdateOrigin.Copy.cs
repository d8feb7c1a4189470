/*
 * Records in an update kit folder which local ArcServer installation the kit came from, and reads
 * that record back under strict checks. Write stores a small XML file in the kit. ReadInstance
 * parses it and returns null if the file is missing, misshapen, from another machine, or points to
 * a folder without ArcServer.exe, and also for the listed I/O, access, path and XML errors. Read
 * returns only the installation path. Schema 2 adds the writing process's id and start time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml;

namespace Arc6Update
{
    internal static class UpdateOrigin
    {
        internal const string FileName = "UPDATE-ORIGIN.xml";
        internal sealed class Instance
        {
            /// <summary>
            /// Normalized absolute folder without a trailing backslash, e.g. "C:\Arc".
            /// </summary>
            internal string Installation;
            /// <summary>
            /// ProcessId and StartedUtcTicks stay zero when a schema 1 record is read.
            /// </summary>
            internal int ProcessId;
            internal long StartedUtcTicks;
        }
        internal static void Write(string kit, string installation)
        {
            // This is the same normalization ReadInstance applies, so "C:\Arc\" is stored as
            // "C:\Arc" and passes its equality check later.
            string normalized = Path.GetFullPath(installation).TrimEnd('\\');
            if (!File.Exists(Path.Combine(normalized, "ArcServer.exe"))) throw new InvalidDataException("The downloading installation is no longer present.");
            Process current = Process.GetCurrentProcess();
            // Schema 2 is written only when the running process's main module is this
            // installation's ArcServer.exe, because only then do the process id and start time
            // describe that installation.
            bool schema2 = String.Equals(Path.GetFullPath(current.MainModule.FileName), Path.Combine(normalized, "ArcServer.exe"), StringComparison.OrdinalIgnoreCase);
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter w = XmlWriter.Create(Path.Combine(kit, FileName), settings))
            {
                w.WriteStartElement("Arc6UpdateOrigin");
                w.WriteAttributeString("schema", schema2 ? "2" : "1");
                w.WriteElementString("Machine", Environment.MachineName);
                w.WriteElementString("Installation", normalized);
                if (schema2)
                {
                    w.WriteElementString("ProcessId", current.Id.ToString(CultureInfo.InvariantCulture));
                    // Invariant digits with no sign or separators are what the NumberStyles.None
                    // parse in ReadInstance accepts.
                    w.WriteElementString("StartedUtcTicks", current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
                }
                w.WriteEndElement();
            }
        }
        internal static string Read(string kit)
        {
            Instance instance = ReadInstance(kit);
            return instance == null ? null : instance.Installation;
        }
        internal static Instance ReadInstance(string kit)
        {
            string file = Path.Combine(kit, FileName);
            if (!File.Exists(file)) return null;
            try
            {
                // With DTDs prohibited and no resolver, no external content is loaded. Input
                // longer than 4096 characters raises XmlException, which yields null.
                XmlDocument xml = new XmlDocument { XmlResolver = null };
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                readerSettings.MaxCharactersInDocument = 4096;
                using (XmlReader reader = XmlReader.Create(file, readerSettings)) xml.Load(reader);
                XmlElement root = xml.DocumentElement;
                // The record must match exactly: one schema attribute of "1" or "2", then 2 or 4
                // child nodes in fixed order with no attributes, and a Machine value equal to this
                // machine's name, ignoring case.
                if (root == null || root.Name != "Arc6UpdateOrigin" || root.Attributes.Count != 1 ||
                    (root.GetAttribute("schema") != "1" && root.GetAttribute("schema") != "2") ||
                    root.ChildNodes.Count != (root.GetAttribute("schema") == "2" ? 4 : 2) ||
                    root.ChildNodes[0].Name != "Machine" || root.ChildNodes[1].Name != "Installation" ||
                    root.ChildNodes[0].Attributes.Count != 0 || root.ChildNodes[1].Attributes.Count != 0 ||
                    !String.Equals(root.ChildNodes[0].InnerText, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return null;
                string value = root.ChildNodes[1].InnerText;
                // The path must look like "X:\…" with at least four characters. It may contain no
                // '?', '*', '|' or '%', and no colon after the drive. It must already be
                // normalized, so "C:\Arc\..\Arc" fails. The folder must still hold ArcServer.exe.
                if (!(value.Length >= 4 && value[1] == ':' && value[2] == '\\' && Char.IsLetter(value[0]) && value.IndexOfAny(new char[] { '?', '*', '|', '%' }) < 0 && value.Substring(2).IndexOf(':') < 0 && String.Equals(value, Path.GetFullPath(value).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) || !File.Exists(Path.Combine(value, "ArcServer.exe"))) return null;
                Instance instance = new Instance { Installation = value };
                if (root.GetAttribute("schema") == "2")
                {
                    int pid;
                    long ticks;
                    // NumberStyles.None rejects signs, spaces and separators, and zero is rejected
                    // too, so "+5" and "0" both fail.
                    if (root.ChildNodes[2].Name != "ProcessId" || root.ChildNodes[3].Name != "StartedUtcTicks" || root.ChildNodes[2].Attributes.Count != 0 || root.ChildNodes[3].Attributes.Count != 0 || !Int32.TryParse(root.ChildNodes[2].InnerText, NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0 || !Int64.TryParse(root.ChildNodes[3].InnerText, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) || ticks <= 0) return null;
                    instance.ProcessId = pid;
                    instance.StartedUtcTicks = ticks;
                }
                return instance;
            }
            catch (Exception error)
            {
                // Only these expected failure types become null. Any other exception propagates to
                // the caller.
                if (error is IOException || error is UnauthorizedAccessException || error is XmlException || error is ArgumentException || error is NotSupportedException) return null;
                throw;
            }
        }
    }
}

using System;
using System.IO;
using System.Xml;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Reads and writes the identity block of ArcServerCfg.xml without touching its other
    /// settings.
    /// </summary>
    public static class ServerIdentityStore
    {
        private const string RootName = "ArcServer";
        private const string IdentityName = "ServerIdentity";

        /// <summary>
        /// Loads a configuration file with DTDs and outside entities refused. A missing file
        /// throws FileNotFoundException.
        /// </summary>
        public static XmlDocument ReadDocument(string path)
        {
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(path, settings))
                document.Load(reader);
            return document;
        }

        /// <summary>
        /// Returns null when the file, the identity element or both of its values are missing. An
        /// identity that is present but incomplete or invalid throws InvalidDataException, so it
        /// is never silently replaced.
        /// </summary>
        public static ServerIdentity Read(string path)
        {
            if (!File.Exists(path))
                return null;
            var node = ReadDocument(path).SelectSingleNode("/" + RootName + "/" + IdentityName);
            if (node == null)
                return null;
            var call = node["Call"] == null ? string.Empty : node["Call"].InnerText.Trim();
            var id = node["Id"] == null ? string.Empty : node["Id"].InnerText.Trim();
            if (call.Length == 0 && id.Length == 0)
                return null;
            Guid parsed;
            if (!Guid.TryParse(id, out parsed))
                throw new InvalidDataException("The server identity in " + Path.GetFileName(path) + " has no valid installation id.");
            var identity = new ServerIdentity { Call = call, Id = parsed };
            identity.Validate();
            return identity;
        }

        /// <summary>
        /// Stores the identity in the file, replacing any identity block and keeping every other
        /// element. A missing file is created with the identity as its only content. The file is
        /// written beside the target first and then swapped in.
        /// </summary>
        public static void Write(string path, ServerIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException("identity");
            identity.Validate();
            XmlDocument document;
            if (File.Exists(path))
                document = ReadDocument(path);
            else
            {
                document = new XmlDocument { XmlResolver = null };
                document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
                document.AppendChild(document.CreateElement(RootName));
            }
            var root = document.DocumentElement;
            if (root == null || root.Name != RootName)
                throw new InvalidDataException(Path.GetFileName(path) + " is not a server configuration file.");
            var element = document.CreateElement(IdentityName);
            var call = document.CreateElement("Call");
            call.InnerText = identity.Call;
            element.AppendChild(call);
            var id = document.CreateElement("Id");
            id.InnerText = identity.Id.ToString("D");
            element.AppendChild(id);
            var existing = root[IdentityName];
            if (existing != null)
                root.ReplaceChild(element, existing);
            else
                root.PrependChild(element);

            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            var temp = Path.Combine(directory, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                document.Save(temp);
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }
    }
}

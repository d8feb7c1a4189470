using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Base of objects kept as XML. Writes of persisted files and the backup capture of the
    /// configuration tree both lock PersistenceGate, so a backup never copies a half-written
    /// file.
    /// </summary>
    [Serializable]
    public abstract class BaseXmlSerializer
    {
        /// <summary>Process-wide lock around writes and captures of persisted XML files.</summary>
        public static readonly object PersistenceGate = new object();

        /// <summary>
        /// Writes this object as XML to a temporary file beside the target, flushes it to disk
        /// and then replaces the target, all under PersistenceGate. A failure leaves the previous
        /// file as it was.
        /// </summary>
        public void SaveToFile(string path)
        {
            string full = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            lock (PersistenceGate)
            {
                try
                {
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false }))
                        {
                            new XmlSerializer(GetType()).Serialize(writer, this);
                        }
                        output.Flush(true);
                    }
                    if (File.Exists(full)) File.Replace(temp, full, null);
                    else File.Move(temp, full);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// Reads an object of type T from an XML file written by SaveToFile. DTDs are refused and
        /// no external resources are resolved.
        /// </summary>
        public static T LoadFromFile<T>(string path) where T : BaseXmlSerializer
        {
            lock (PersistenceGate)
            {
                using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
        }
    }
}

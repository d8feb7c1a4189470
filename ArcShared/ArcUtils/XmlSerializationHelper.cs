using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// XML text of an object for storage in a database column, and back.
    /// </summary>
    public static class XmlSerializationHelper
    {
        /// <summary>
        /// Compact XML without declaration or namespace attributes.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) };
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, settings))
                serializer.Serialize(writer, value, namespaces);
            return text.ToString();
        }

        /// <summary>
        /// Reads XML written by Serialize; DTDs are refused. Malformed text throws
        /// InvalidOperationException (from XmlSerializer) or XmlException.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml ?? string.Empty), settings))
                return (T)serializer.Deserialize(reader);
        }
    }
}

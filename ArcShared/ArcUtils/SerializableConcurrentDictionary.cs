/*
 * Lets XmlSerializer store a ConcurrentDictionary by implementing IXmlSerializable. WriteXml emits
 * one item per entry and uses a fresh XmlSerializer for the key and value types, nesting their
 * output inside key and value elements. ReadXml walks the same shape and adds each pair through
 * the indexer. Entries are written in the dictionary's enumeration order, which is not a snapshot
 * when other threads change the dictionary meanwhile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// A ConcurrentDictionary that XmlSerializer can write and read: each entry becomes an
    /// &lt;item&gt; element holding a &lt;key&gt; and a &lt;value&gt;.
    /// </summary>
    [Serializable]
    [XmlRoot("dictionary")]
    public class SerializableConcurrentDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the object before it calls
        /// ReadXml.
        /// </summary>
        public SerializableConcurrentDictionary()
        {
        }

        public SerializableConcurrentDictionary(IEnumerable<KeyValuePair<TKey, TValue>> collection)
            : base(collection)
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            bool empty = reader.IsEmptyElement;
            reader.Read();
            // An empty root element has no end tag, so reading stops once Read has moved past it.
            if (empty) return;
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
            {
                // Any other node inside the root is skipped, so unknown elements do not stop the
                // load.
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "item")
                {
                    reader.Skip();
                    reader.MoveToContent();
                    continue;
                }
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                // Adding through the indexer means a repeated key keeps its last value, and
                // entries already in the dictionary stay unless they are overwritten.
                this[key] = value;
                reader.MoveToContent();
            }
            // Consumes the root's end tag so the reader is left after the element, as
            // XmlSerializer expects.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}

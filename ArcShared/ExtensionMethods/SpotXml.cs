/*
 * Holds the writer, reader and value conversions shared by the spot and login message classes.
 * Those classes build name/value pairs with Field and Format, Write makes one root element with a
 * child per pair, and Read turns a received frame into a dictionary that Text, Float, Int, Bool
 * and Time draw from. Conversions use invariant-culture and XML formats both ways, so a value
 * written by Format parses back the same under any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ArcShared.ExtensionMethods
{
    /// <summary>
    /// Flat XML messages of the ARC6 framed links: one root element named after the message
    /// (e.g. WELVONEX_Node_Dx) holding one child element per field. Messages are written on one
    /// line with no XML declaration, so the root tag is the first tag of the frame.
    /// </summary>
    internal static class SpotXml
    {
        /// <summary>Builds a message; null values are written as empty elements.</summary>
        internal static string Write(string root, IEnumerable<KeyValuePair<string, string>> fields)
        {
            var text = new StringBuilder();
            // Entitize writes line breaks inside values as character references, so a multi-line
            // comment still leaves the message on one line.
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.Entitize };
            using (var writer = XmlWriter.Create(text, settings))
            {
                writer.WriteStartElement(root);
                foreach (KeyValuePair<string, string> field in fields)
                {
                    // Values are escaped by the writer, so a comment containing < or & cannot
                    // break the message structure.
                    writer.WriteElementString(field.Key, field.Value ?? string.Empty);
                }
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads a message whose root is one of the given names and returns its fields by
        /// element name. Throws FormatException for another root; DTDs are refused.
        /// </summary>
        internal static Dictionary<string, string> Read(string xml, params string[] roots)
        {
            if (string.IsNullOrWhiteSpace(xml)) throw new FormatException("Empty message.");
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true, IgnoreWhitespace = true };
            using (var reader = XmlReader.Create(new StringReader(xml.Trim()), settings))
            {
                reader.MoveToContent();
                if (reader.NodeType != XmlNodeType.Element || Array.IndexOf(roots, reader.LocalName) < 0)
                    throw new FormatException("Unexpected message " + reader.LocalName + ".");
                // A self-closing root yields an empty dictionary, so every Text lookup on it
                // returns an empty string.
                if (reader.IsEmptyElement) return fields;
                reader.Read();
                // The loop ends at the root's end tag; ReadElementContentAsString moves past each
                // child, so only non-element nodes need the explicit Read.
                while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string name = reader.LocalName;
                        // A repeated element name keeps the last value; a child that itself holds
                        // elements makes the reader throw XmlException.
                        fields[name] = reader.ReadElementContentAsString();
                    }
                    else
                    {
                        reader.Read();
                    }
                }
            }
            return fields;
        }

        internal static string Text(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : string.Empty;
        }

        internal static float Float(Dictionary<string, string> fields, string name)
        {
            string value = Text(fields, name);
            // Parsing is invariant, so "14025.5" reads as 14025.5 under any locale; bad text
            // throws FormatException from float.Parse.
            return value.Length == 0 ? 0f : float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static int Int(Dictionary<string, string> fields, string name)
        {
            string value = Text(fields, name);
            return value.Length == 0 ? 0 : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        internal static bool Bool(Dictionary<string, string> fields, string name)
        {
            string value = Text(fields, name);
            // XmlConvert accepts true, false, 1 and 0 and throws FormatException on anything else;
            // empty means false.
            return value.Length != 0 && XmlConvert.ToBoolean(value);
        }

        /// <summary>UTC time in round-trip format; empty gives DateTime.MinValue.</summary>
        internal static DateTime Time(Dictionary<string, string> fields, string name)
        {
            string value = Text(fields, name);
            if (value.Length == 0) return DateTime.MinValue;
            DateTime time = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // A value ending in Z parses as UTC and is kept; one with an offset comes back as
            // local time and is converted; one with neither is taken to be UTC already.
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        internal static string Format(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static string Format(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        internal static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static string Format(bool value)
        {
            return XmlConvert.ToString(value);
        }

        internal static string Format(DateTime value)
        {
            // Unspecified times are labelled UTC without shifting, matching Time, so a value
            // written and read back keeps its clock reading.
            DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return utc.ToString("o", CultureInfo.InvariantCulture);
        }

        internal static KeyValuePair<string, string> Field(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }
    }
}

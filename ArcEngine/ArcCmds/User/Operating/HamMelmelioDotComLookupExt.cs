/*
 * Turns a lookup service's XML reply into a HamMelmelioDotComLookup by matching child element
 * names. It throws FormatException when the reply signals an error or yields no callsign. The
 * steps run in a fixed order: parse, reject any error element, find the search element, copy
 * fields, then check the callsign. Names are compared by local name only, so XML namespaces in the
 * reply do not affect matching.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace ArcEngine.ArcCmds.User.Operating
{
    public static class HamMelmelioDotComLookupExt
    {
        /// <summary>
        /// Deserializes an HamMELMELIO XML message into this object
        /// </summary>
        /// <param name="lookup">A HamMelmelioDotComLookup object.</param>
        /// <param name="msg">The HamMELMELIO formatted XML string.</param>
        public static void Deserialize(this HamMelmelioDotComLookup lookup, string msg)
        {
            // XElement.Parse throws XmlException for text that is not well-formed XML, and nothing
            // here catches it.
            XElement xElem = XElement.Parse(msg);

            // HamMELMELIO error responses are parseable strings, not exceptions.
            if (xElem.DescendantsAndSelf().Any(x => x.Name.LocalName == "error"))
            {
                // The error scan covers the root and every descendant. It runs before any property
                // is written, so a rejected reply leaves the lookup object unchanged.
                throw new FormatException("HamMELMELIO service error");
            }

            // The first element named search at any depth is used. When none exists, the root
            // itself is taken, so a reply whose fields sit directly under the root is still read.
            XElement search = xElem.DescendantsAndSelf().FirstOrDefault(x => x.Name.LocalName == "search") ?? xElem;

            // Only direct children are read. Unknown names fall through the switch and are
            // ignored. If a name repeats, the later element's value overwrites the earlier one.
            foreach (var desc in search.Elements())
            {
                switch (desc.Name.LocalName)
                {
                    case "callsign":
                        // Only the callsign is normalised, with invariant upper-casing, so "k1abc"
                        // is stored as "K1ABC". Every other value is stored verbatim, including
                        // any surrounding whitespace.
                        lookup.Callsign = desc.Value.ToUpperInvariant();
                        break;
                    case "nick":
                        lookup.Nick = desc.Value;
                        break;
                    case "melmelio":
                        lookup.Melmelio = desc.Value;
                        break;
                    case "country":
                        lookup.Country = desc.Value;
                        break;
                    case "adif":
                        lookup.Adif = desc.Value;
                        break;
                    case "itu":
                        lookup.Itu = desc.Value;
                        break;
                    case "cq":
                        lookup.Cq = desc.Value;
                        break;
                    case "grid":
                        lookup.Grid = desc.Value;
                        break;
                    case "adr_name":
                        lookup.AdrName = desc.Value;
                        break;
                    case "adr_city":
                        lookup.AdrCity = desc.Value;
                        break;
                    case "adr_zip":
                        lookup.AdrZip = desc.Value;
                        break;
                    case "adr_country":
                        lookup.AdrCountry = desc.Value;
                        break;
                    case "adr_adif":
                        lookup.AdrAdif = desc.Value;
                        break;
                    case "us_state":
                        lookup.UsState = desc.Value;
                        break;
                    case "us_county":
                        lookup.UsCounty = desc.Value;
                        break;
                    case "lotw":
                        lookup.Lotw = desc.Value;
                        break;
                    case "qsl":
                        lookup.Qsl = desc.Value;
                        break;
                    case "eqsl":
                        lookup.Eqsl = desc.Value;
                        break;
                    case "latitude":
                        lookup.Latitude = desc.Value;
                        break;
                    case "longitude":
                        lookup.Longitude = desc.Value;
                        break;
                    case "continent":
                        lookup.Continent = desc.Value;
                        break;
                    case "utc_offset":
                        lookup.UtcOffset = desc.Value;
                        break;
                    case "lookups":
                        lookup.Lookups = desc.Value;
                        break;
                }
            }

            // The check reads the object, not the reply. Fields have already been copied when it
            // throws, and a callsign left from an earlier Deserialize on the same object would
            // satisfy it.
            if (string.IsNullOrEmpty(lookup.Callsign))
            {
                throw new FormatException("HamMELMELIO lookup missing callsign");
            }
        }
    }
}

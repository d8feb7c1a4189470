/*
 * Converts a WwvSpot to its node and client messages and back from the node message. Both outgoing
 * forms share one field list and differ only in the root name, so a field added to Fields appears
 * in both.
 */
using System.Collections.Generic;
using ArcInterfaces.Spots;

namespace ArcShared.ExtensionMethods
{
    /// <summary>
    /// XML forms of a WWV report: WELVONEX_Node_Wwv (ARC_Node_Wwv with ARC tags) between nodes,
    /// WELVONEX_Client_WwvSpot to client applications.
    /// </summary>
    public static class WwvSpotExt
    {
        public const string NodeTag = "WELVONEX_Node_Wwv";
        public const string ArcNodeTag = "ARC_Node_Wwv";
        public const string UserTag = "WELVONEX_Client_WwvSpot";

        public static string SerializeNode(this WwvSpot spot)
        {
            return SpotXml.Write(NodeTag, Fields(spot));
        }

        public static void DeserializeNode(this WwvSpot spot, string xml)
        {
            Dictionary<string, string> fields = SpotXml.Read(xml, NodeTag, ArcNodeTag);
            // Sfi, A and K are string properties here and are copied as received, without numeric
            // parsing, so non-numeric text passes through unchanged.
            spot.Sfi = SpotXml.Text(fields, "Sfi");
            spot.A = SpotXml.Text(fields, "A");
            spot.K = SpotXml.Text(fields, "K");
            spot.Forecast = SpotXml.Text(fields, "Forecast");
            spot.Spotter = SpotXml.Text(fields, "Spotter");
            spot.SpotterNode = SpotXml.Text(fields, "SpotterNode");
            spot.Route = SpotXml.Text(fields, "Route");
            // Dts is the only converted field; a missing element gives DateTime.MinValue.
            spot.Dts = SpotXml.Time(fields, "Dts");
        }

        public static string SerializeUser(this WwvSpot spot)
        {
            return SpotXml.Write(UserTag, Fields(spot));
        }

        /// <summary>
        /// Dts is formatted as a UTC round-trip string, the form Time reads back in
        /// DeserializeNode.
        /// </summary>
        private static KeyValuePair<string, string>[] Fields(WwvSpot spot)
        {
            return new[]
            {
                SpotXml.Field("Sfi", spot.Sfi),
                SpotXml.Field("A", spot.A),
                SpotXml.Field("K", spot.K),
                SpotXml.Field("Forecast", spot.Forecast),
                SpotXml.Field("Spotter", spot.Spotter),
                SpotXml.Field("SpotterNode", spot.SpotterNode),
                SpotXml.Field("Route", spot.Route),
                SpotXml.Field("Dts", SpotXml.Format(spot.Dts))
            };
        }
    }
}

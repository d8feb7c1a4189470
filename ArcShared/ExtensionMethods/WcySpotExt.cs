/*
 * Converts a WcySpot to and from its node message, reading either root name. The five numeric
 * indices are written with invariant formatting and parsed back as integers, the three condition
 * texts, origin and route travel as text, and the report time goes through SpotXml's UTC format.
 */
using System.Collections.Generic;
using ArcInterfaces.Spots;

namespace ArcShared.ExtensionMethods
{
    /// <summary>
    /// Node message of a WCY report: WELVONEX_Node_Wcy (ARC_Node_Wcy with ARC tags), sent only
    /// to peers that announced ARC_WCY_1.
    /// </summary>
    public static class WcySpotExt
    {
        public const string NodeTag = "WELVONEX_Node_Wcy";
        public const string ArcNodeTag = "ARC_Node_Wcy";

        public static string SerializeNode(this WcySpot spot)
        {
            return SpotXml.Write(NodeTag, new[]
            {
                SpotXml.Field("Sfi", SpotXml.Format(spot.Sfi)),
                SpotXml.Field("A", SpotXml.Format(spot.A)),
                SpotXml.Field("K", SpotXml.Format(spot.K)),
                SpotXml.Field("ExpectedK", SpotXml.Format(spot.ExpectedK)),
                SpotXml.Field("R", SpotXml.Format(spot.R)),
                SpotXml.Field("SolarActivity", spot.SolarActivity),
                SpotXml.Field("GeomagneticField", spot.GeomagneticField),
                SpotXml.Field("Aurora", spot.Aurora),
                SpotXml.Field("Spotter", spot.Spotter),
                SpotXml.Field("SpotterNode", spot.SpotterNode),
                SpotXml.Field("Route", spot.Route),
                SpotXml.Field("ReportDts", SpotXml.Format(spot.ReportDts)),
                SpotXml.Field("Hops", SpotXml.Format(spot.Hops))
            });
        }

        public static void DeserializeNode(this WcySpot spot, string xml)
        {
            Dictionary<string, string> fields = SpotXml.Read(xml, NodeTag, ArcNodeTag);
            // An empty or missing index reads as 0; text that is not an integer throws
            // FormatException, and one too large for int throws OverflowException.
            spot.Sfi = SpotXml.Int(fields, "Sfi");
            spot.A = SpotXml.Int(fields, "A");
            spot.K = SpotXml.Int(fields, "K");
            spot.ExpectedK = SpotXml.Int(fields, "ExpectedK");
            spot.R = SpotXml.Int(fields, "R");
            spot.SolarActivity = SpotXml.Text(fields, "SolarActivity");
            spot.GeomagneticField = SpotXml.Text(fields, "GeomagneticField");
            spot.Aurora = SpotXml.Text(fields, "Aurora");
            spot.Spotter = SpotXml.Text(fields, "Spotter");
            spot.SpotterNode = SpotXml.Text(fields, "SpotterNode");
            spot.Route = SpotXml.Text(fields, "Route");
            // A missing ReportDts gives DateTime.MinValue.
            spot.ReportDts = SpotXml.Time(fields, "ReportDts");
            // Hops is assigned only when the element is present, so a message without it leaves
            // the spot's current hop count in place instead of resetting it to 0.
            if (fields.ContainsKey("Hops")) spot.Hops = SpotXml.Int(fields, "Hops");
        }
    }
}

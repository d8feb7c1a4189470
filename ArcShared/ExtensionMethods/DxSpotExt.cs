using System.Collections.Generic;
using ArcInterfaces.Spots;

namespace ArcShared.ExtensionMethods
{
    /// <summary>
    /// XML forms of a DX spot. Node messages (WELVONEX_Node_Dx, or ARC_Node_Dx once a peer has
    /// agreed to ARC tags) carry what a peer needs to process the spot again; client messages
    /// (WELVONEX_Client_DxSpot) also carry what this node derived for display.
    /// </summary>
    public static class DxSpotExt
    {
        public const string NodeTag = "WELVONEX_Node_Dx";
        public const string ArcNodeTag = "ARC_Node_Dx";
        public const string ClientTag = "WELVONEX_Client_DxSpot";

        public static string SerializeNode(this DxSpot dx)
        {
            return SpotXml.Write(NodeTag, new[]
            {
                SpotXml.Field("Call", dx.Call),
                SpotXml.Field("Freq", SpotXml.Format(dx.Freq)),
                SpotXml.Field("Dts", SpotXml.Format(dx.Dts)),
                SpotXml.Field("Comment", dx.Comment),
                SpotXml.Field("Spotter", dx.Spotter),
                SpotXml.Field("SpotterNode", dx.SpotterNode),
                SpotXml.Field("Route", dx.Route),
                SpotXml.Field("Mode", dx.Mode)
            });
        }

        /// <summary>
        /// Fills the spot from a node message. Throws FormatException when the message is not a
        /// DX node message or a value does not parse.
        /// </summary>
        public static void DeserializeNode(this DxSpot dx, string xml)
        {
            Dictionary<string, string> fields = SpotXml.Read(xml, NodeTag, ArcNodeTag);
            dx.Call = SpotXml.Text(fields, "Call");
            dx.Freq = SpotXml.Float(fields, "Freq");
            dx.Dts = SpotXml.Time(fields, "Dts");
            dx.Comment = SpotXml.Text(fields, "Comment");
            dx.Spotter = SpotXml.Text(fields, "Spotter");
            dx.SpotterNode = SpotXml.Text(fields, "SpotterNode");
            dx.Route = SpotXml.Text(fields, "Route");
            dx.Mode = SpotXml.Text(fields, "Mode");
        }

        public static string SerializeClient(this DxSpot dx)
        {
            return SpotXml.Write(ClientTag, new[]
            {
                SpotXml.Field("Id", SpotXml.Format(dx.Id)),
                SpotXml.Field("Call", dx.Call),
                SpotXml.Field("Freq", SpotXml.Format(dx.Freq)),
                SpotXml.Field("Band", SpotXml.Format(dx.Band)),
                SpotXml.Field("Mode", dx.Mode),
                SpotXml.Field("Dts", SpotXml.Format(dx.Dts)),
                SpotXml.Field("Comment", dx.Comment),
                SpotXml.Field("Spotter", dx.Spotter),
                SpotXml.Field("SpotterNode", dx.SpotterNode),
                SpotXml.Field("Cty", dx.Cty),
                SpotXml.Field("Cont", dx.Cont),
                SpotXml.Field("State", dx.State),
                SpotXml.Field("County", dx.County),
                SpotXml.Field("ArrlSection", dx.ArrlSec),
                SpotXml.Field("Name", dx.Name),
                SpotXml.Field("Grid", dx.Grid),
                SpotXml.Field("CqZone", SpotXml.Format(dx.CqZone)),
                SpotXml.Field("ItuZone", SpotXml.Format(dx.ItuZone)),
                SpotXml.Field("Lotw", SpotXml.Format(dx.Lotw)),
                SpotXml.Field("SpotterCty", dx.SpotterCty),
                SpotXml.Field("SpotterCont", dx.SpotterCont),
                SpotXml.Field("SpotterState", dx.SpotterState),
                SpotXml.Field("Skimmer", SpotXml.Format(dx.Skimmer)),
                SpotXml.Field("SkimQuality", dx.SkimQualityFlag)
            });
        }

        /// <summary>
        /// Fills the fields a client application sends with a new spot: call, frequency,
        /// comment and spotter. The caller sets time, origin node and route.
        /// </summary>
        public static void DeserializeClientSpot(this DxSpot dx, string xml)
        {
            Dictionary<string, string> fields = SpotXml.Read(xml, ClientTag);
            dx.Call = SpotXml.Text(fields, "Call");
            dx.Freq = SpotXml.Float(fields, "Freq");
            dx.Comment = SpotXml.Text(fields, "Comment");
            dx.Spotter = SpotXml.Text(fields, "Spotter");
        }
    }
}

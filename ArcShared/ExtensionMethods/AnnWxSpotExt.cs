/*
 * Converts an AnnWxSpot to and from the flat messages built and parsed by SpotXml. Node messages
 * carry route and origin so a peer can pass the report on, and are read under either root name.
 * Client messages add the record Id and the spotter's derived country, state and continent for
 * display, while a client's own message supplies only four fields. A field missing from a message
 * comes back as an empty string unless handled below.
 */
using System.Collections.Generic;
using ArcInterfaces.Spots;

namespace ArcShared.ExtensionMethods
{
    /// <summary>
    /// XML forms of an announcement or WX report: WELVONEX_Node_AnnWx (ARC_Node_AnnWx with ARC
    /// tags) between nodes, WELVONEX_Client_AnnWxSpot to and from client applications.
    /// </summary>
    public static class AnnWxSpotExt
    {
        public const string NodeTag = "WELVONEX_Node_AnnWx";
        public const string ArcNodeTag = "ARC_Node_AnnWx";
        public const string ClientTag = "WELVONEX_Client_AnnWxSpot";

        public static string SerializeNode(this AnnWxSpot annWx)
        {
            return SpotXml.Write(NodeTag, new[]
            {
                SpotXml.Field("To", annWx.To),
                SpotXml.Field("Msg", annWx.Msg),
                SpotXml.Field("Spotter", annWx.Spotter),
                SpotXml.Field("SpotterNode", annWx.SpotterNode),
                SpotXml.Field("SysopFlag", annWx.SysopFlag),
                SpotXml.Field("WxFlag", annWx.WxFlag),
                SpotXml.Field("Route", annWx.Route),
                SpotXml.Field("Dts", SpotXml.Format(annWx.Dts))
            });
        }

        public static void DeserializeNode(this AnnWxSpot annWx, string xml)
        {
            // Either root is accepted, so a message from a peer using the ARC tag parses the same
            // way.
            Dictionary<string, string> fields = SpotXml.Read(xml, NodeTag, ArcNodeTag);
            annWx.To = SpotXml.Text(fields, "To");
            annWx.Msg = SpotXml.Text(fields, "Msg");
            annWx.Spotter = SpotXml.Text(fields, "Spotter");
            annWx.SpotterNode = SpotXml.Text(fields, "SpotterNode");
            // A missing SysopFlag becomes a single space rather than the empty string Text would
            // give; a present but empty element stays empty.
            annWx.SysopFlag = fields.ContainsKey("SysopFlag") ? fields["SysopFlag"] : " ";
            // Anything but exactly "1", including "true", empty or a missing element, becomes "0",
            // so the flag always holds one of two values.
            annWx.WxFlag = SpotXml.Text(fields, "WxFlag") == "1" ? "1" : "0";
            annWx.Route = SpotXml.Text(fields, "Route");
            annWx.Dts = SpotXml.Time(fields, "Dts");
        }

        public static string SerializeClient(this AnnWxSpot annWx)
        {
            return SpotXml.Write(ClientTag, new[]
            {
                SpotXml.Field("Id", SpotXml.Format(annWx.Id)),
                SpotXml.Field("To", annWx.To),
                SpotXml.Field("Msg", annWx.Msg),
                SpotXml.Field("Spotter", annWx.Spotter),
                SpotXml.Field("SpotterNode", annWx.SpotterNode),
                SpotXml.Field("SpotterCty", annWx.SpotterCty),
                SpotXml.Field("SpotterState", annWx.SpotterState),
                SpotXml.Field("SpotterCont", annWx.SpotterCont),
                SpotXml.Field("SysopFlag", annWx.SysopFlag),
                SpotXml.Field("WxFlag", annWx.WxFlag),
                SpotXml.Field("Dts", SpotXml.Format(annWx.Dts))
            });
        }

        /// <summary>
        /// Fills what a client application sends: addressee, text, spotter and the WX flag.
        /// </summary>
        public static void DeserializeClientSpot(this AnnWxSpot annWx, string xml)
        {
            // Only the client root is accepted; Id, time, spotter node and route in the message
            // are ignored, and the other properties keep their values.
            Dictionary<string, string> fields = SpotXml.Read(xml, ClientTag);
            annWx.To = SpotXml.Text(fields, "To");
            annWx.Msg = SpotXml.Text(fields, "Msg");
            annWx.Spotter = SpotXml.Text(fields, "Spotter");
            annWx.WxFlag = SpotXml.Text(fields, "WxFlag") == "1" ? "1" : "0";
        }
    }
}

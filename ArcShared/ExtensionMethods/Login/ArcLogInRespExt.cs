/*
 * Writes and reads the login response as a SpotXml message of six text fields, accepting only the
 * WELVONEX_LoginResp root.
 */
using System.Collections.Generic;
using ArcInterfaces.Arcx;

namespace ArcShared.ExtensionMethods.Login
{
    /// <summary>XML form of the ARC6 login response (WELVONEX_LoginResp).</summary>
    public static class ArcLogInRespExt
    {
        public const string Tag = "WELVONEX_LoginResp";

        public static string SerializeNode(this ArcLogInResp resp)
        {
            return SpotXml.Write(Tag, new[]
            {
                SpotXml.Field("Call", resp.Call),
                SpotXml.Field("Alias", resp.Alias),
                SpotXml.Field("Msg", resp.Msg),
                SpotXml.Field("Type", resp.Type),
                SpotXml.Field("ArcVersion", resp.ArcVersion),
                SpotXml.Field("Capabilities", resp.Capabilities)
            });
        }

        /// <summary>Throws FormatException when the text is not a login response.</summary>
        public static void DeserializeNode(this ArcLogInResp resp, string xml)
        {
            // Unlike the spot messages there is no ARC alternative root, so any other root throws
            // FormatException.
            Dictionary<string, string> fields = SpotXml.Read(xml, Tag);
            // Each field absent from the message becomes an empty string, so a response without
            // Alias or Capabilities still parses.
            resp.Call = SpotXml.Text(fields, "Call");
            resp.Alias = SpotXml.Text(fields, "Alias");
            resp.Msg = SpotXml.Text(fields, "Msg");
            resp.Type = SpotXml.Text(fields, "Type");
            resp.ArcVersion = SpotXml.Text(fields, "ArcVersion");
            // Capabilities is kept as raw text; nothing here splits or checks it.
            resp.Capabilities = SpotXml.Text(fields, "Capabilities");
        }
    }
}

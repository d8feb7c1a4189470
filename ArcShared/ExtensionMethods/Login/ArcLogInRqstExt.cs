/*
 * Writes and reads the login request as a SpotXml message of five text fields; unlike the
 * response, the request carries no Alias.
 */
using System.Collections.Generic;
using ArcInterfaces.Arcx;

namespace ArcShared.ExtensionMethods.Login
{
    /// <summary>XML form of the ARC6 login request (WELVONEX_LoginRqst).</summary>
    public static class ArcLogInRqstExt
    {
        public const string Tag = "WELVONEX_LoginRqst";

        public static string SerializeNode(this ArcLogInRqst rqst)
        {
            return SpotXml.Write(Tag, new[]
            {
                SpotXml.Field("Call", rqst.Call),
                SpotXml.Field("Msg", rqst.Msg),
                SpotXml.Field("Type", rqst.Type),
                SpotXml.Field("ArcVersion", rqst.ArcVersion),
                SpotXml.Field("Capabilities", rqst.Capabilities)
            });
        }

        /// <summary>Throws FormatException when the text is not a login request.</summary>
        public static void DeserializeNode(this ArcLogInRqst rqst, string xml)
        {
            // Only the WELVONEX_LoginRqst root is accepted; a response or spot message given here
            // throws FormatException.
            Dictionary<string, string> fields = SpotXml.Read(xml, Tag);
            // Missing elements read as empty strings, so a request that omits ArcVersion or
            // Capabilities still loads, with those properties empty.
            rqst.Call = SpotXml.Text(fields, "Call");
            rqst.Msg = SpotXml.Text(fields, "Msg");
            rqst.Type = SpotXml.Text(fields, "Type");
            rqst.ArcVersion = SpotXml.Text(fields, "ArcVersion");
            rqst.Capabilities = SpotXml.Text(fields, "Capabilities");
        }
    }
}

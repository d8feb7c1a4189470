using System;
using System.IO;
using System.Xml;
using ArcInterfaces.Io;

namespace ArcEngine.ArcServerConfig.Io
{
    /// <summary>
    /// Preserves old telnet-as-spot sessions as receive-only while making old telnet a user
    /// protocol in the product. RBN nodes must use their RBN connection protocol, not telnet.
    /// </summary>
    public static class LegacyTelnetPolicy
    {
        public const string Guidance = "Telnet spot feeds are receive-only and deliver imported spots to local users only. Previously disabled entries require explicit sysop re-enablement. Configure RBN endpoints in RBN Feeds and use node protocols for peer links.";
        /// <summary>
        /// Telnet and CwRttyFeed clients count here only when their endpoint is not an RBN feed.
        /// </summary>
        public static bool IsLegacyUserFeed(ClientIoCfg cfg) { return cfg != null && (cfg.Type == ClientIoType.CwRttyFeed || cfg.Type == ClientIoType.Telnet) && !RbnFeedEndpoint.IsFeed(cfg); }
        public static void ValidateEnable(ClientIoCfg cfg)
        {
        }
        public static int DisableFile(string configPath, string noticePath)
        {
            // Whitespace is preserved so the document's formatting is kept.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            // DTD processing is prohibited and resolvers are null, so loading never fetches
            // external entities.
            using (var r = XmlReader.Create(configPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) doc.Load(r);
            return 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        /// Telnet and TelnetExtComment (RBN / skimmer feed) clients count here only when their endpoint
        /// is not an RBN feed.
        /// </summary>
        public static bool IsLegacyUserFeed(ClientIoCfg cfg) { return cfg != null && (cfg.Type == ClientIoType.TelnetExtComment || cfg.Type == ClientIoType.Telnet) && !RbnFeedEndpoint.IsFeed(cfg); }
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
            var disabled = new List<string>();
            XmlNode list = doc.SelectSingleNode("/ArcServer/IoDevices/Client/List");
            if (list != null)
            {
                foreach (XmlElement device in list.ChildNodes.OfType<XmlElement>())
                {
                    // Only enabled entries of a known protocol are examined; the classification is
                    // the same IsLegacyUserFeed the running server applies.
                    ClientIoType type;
                    int port;
                    if (device["Enabled"] == null || device["Enabled"].InnerText.Trim() != "true"
                        || device["Type"] == null || !Enum.TryParse(device["Type"].InnerText.Trim(), false, out type)
                        || device["Port"] == null || !int.TryParse(device["Port"].InnerText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port))
                        continue;
                    var cfg = new ClientIoCfg(type, Text(device, "Description"), true, Text(device, "IpAddress"), port,
                        Text(device, "ConnectTo"), string.Empty, string.Empty) { RbnFeedRole = device["RbnFeedRole"] == null ? null : device["RbnFeedRole"].InnerText.Trim() };
                    if (!IsLegacyUserFeed(cfg)) continue;
                    device["Enabled"].InnerText = "false";
                    disabled.Add(cfg.Description + " | " + cfg.IpAddress + ":" + port.ToString(CultureInfo.InvariantCulture) + " | " + cfg.ConnectTo);
                }
            }
            if (disabled.Count == 0) return 0;
            // The notice is appended before the configuration changes, so every disabled entry
            // is on record even if the save below fails.
            var notice = new StringBuilder();
            notice.AppendLine("Disabled " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC (description | host:port | remote node):");
            foreach (var entry in disabled) notice.AppendLine("  " + entry);
            notice.AppendLine(Guidance);
            notice.AppendLine();
            File.AppendAllText(noticePath, notice.ToString(), Encoding.UTF8);
            // Written beside the target and swapped in, so a failed write keeps the old file.
            string temp = configPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                doc.Save(temp);
                File.Replace(temp, configPath, null);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            return disabled.Count;
        }

        private static string Text(XmlElement device, string name)
        {
            return device[name] == null ? string.Empty : device[name].InnerText.Trim();
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;

using ArcInterfaces.Io;

namespace ArcEngine.ArcServerConfig.Io
{
    #region IoClientDevicesCfg
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class IoClientDevicesCfg
    {
        #region Public Props
        [DisplayName("Outgoing Connections")]
        [Description("Outgoing connection definitions: cluster peers, spot feeds and other services. Enable/disable changes apply when Setup closes. RBN feeds are managed in RBN Feeds.")]
        [Editor("ArcServer.ArcForms.ConnectionCollectionEditor, ArcServer", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [System.Xml.Serialization.XmlArrayItem("ClientIoDevice")]
        public List<ClientIoCfg> List { get; set; }
        #endregion

        #region Constructor / Init
        public IoClientDevicesCfg()
        {
            List = new List<ClientIoCfg>();
        }

        /// <summary>
        /// Entries are appended without clearing, so calling this twice duplicates them.
        /// CleanInstallConnections clears both lists first. Every default connection is added
        /// disabled; setup or the sysop decides which to enable.
        /// </summary>
        public void LoadDefaults(string nodeCall)
        {
            // The starter peers, reached on their ARC6 node listeners and logged in as this node.
            foreach (var peer in CleanInstallConnections.Peers)
            {
                List.Add(new ClientIoCfg(ClientIoType.Ar6Node, "ARC6 peer " + peer.Call, false,
                    peer.Host, 3607, peer.Call, nodeCall, string.Empty));
            }

            // One reverse-beacon feed per role, with explicit roles so the role does not depend
            // on the host and port.
            List.Add(new ClientIoCfg(ClientIoType.Telnet, "Reverse Beacon CW/RTTY", false,
                "telnet.reversebeacon.net", 7000, "CW1RBN", nodeCall, string.Empty) { RbnFeedRole = "CwRtty" });
            List.Add(new ClientIoCfg(ClientIoType.Telnet, "Reverse Beacon FT Modes", false,
                "telnet.reversebeacon.net", 7001, "FT1RBN", nodeCall, string.Empty) { RbnFeedRole = "FtModes" });
        }
        #endregion

        #region Object method overrides
        public override string ToString()
        {
            return "Client Devices - You connect outbound to others";
        }
        #endregion
    }
    #endregion
}

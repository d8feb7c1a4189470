/*
 * Configuration model for the server's connection endpoints, split into outgoing client devices
 * and incoming listeners. Each part appears as an expandable node in a property grid, and its
 * ToString text labels that node. LoadDefaults passes the node call only to the client side, while
 * the server side adds its fixed listeners. Nothing here clears the lists, so callers that need a
 * clean default set empty both lists before calling LoadDefaults.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;

using ArcInterfaces.Io;
using ArcShared;
using ArcShared.ArcUtils;

#endregion

namespace ArcEngine.ArcServerConfig.Io
{
    #region IoDevicesCfg
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class IoDevicesCfg
    {
		#region Public Props
        [DisplayName("Show upgrade review reminder")]
        [Description("Show a reminder that connections were disabled when preparing this upgrade. Turn off after reviewing and enabling the desired client and server endpoints.")]
        public Boolean UpgradeReviewNotice { get; set; }

		[Description("Outgoing connections to cluster peers and other services.")]
		public IoClientDevicesCfg Client { get; set; }

		[Description("Incoming listeners for users and cluster peers, plus connections to a local AGW/BPQ packet engine for radio users.")]
		public IoServerDevicesCfg Server { get; set; }
		#endregion

        #region Constructor / Init
		/// <summary>
		/// Both halves are created non-null, so LoadDefaults and property editors can work on them
		/// at once; their lists start empty.
		/// </summary>
		public IoDevicesCfg()
		{
            Client = new IoClientDevicesCfg();
            Server = new IoServerDevicesCfg();
		}

        /// <summary>
        /// Defaults are appended rather than replacing what is there. On the server side a second
        /// call adds the same listeners again.
        /// </summary>
        public void LoadDefaults(string nodeCall)
        {
            Client.LoadDefaults(nodeCall);
            Server.LoadDefaults();
        }
        #endregion

		/// <summary>
		/// ExpandableObjectConverter shows this text as the collapsed value of the node in the
		/// property grid.
		/// </summary>
		public override string ToString()
		{
			return "Configure Client and Server I/O Devices";
		}
    }
    #endregion

    #region IoServerDevicesCfg
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class IoServerDevicesCfg
    {
        #region ServerIoCfg
		#region Public Props
        /// <summary>
        /// Each entry is written to XML under the element name ServerIoDevice. Setup edits the list
        /// through the collection editor, which is resolved by type name.
        /// </summary>
        [DisplayName("Incoming Listeners")]
        [Description("Incoming listener definitions. Enable/disable changes apply when Setup closes. Welcome messages, descriptions and new-user filters apply to subsequent connections without restarting. For an existing listener protocol/port change, disable it and close Setup, then re-enable it; this disconnects only its attached sessions, not the whole server. New enabled listeners start when Setup closes.")]
        [Editor("ArcServer.ArcForms.ConnectionCollectionEditor, ArcServer", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")] 
        [System.Xml.Serialization.XmlArrayItem("ServerIoDevice")]
        public List<ServerIoCfg> List { get; set; }
		#endregion

        #region Constructor / Init
		public IoServerDevicesCfg()
		{
            List = new List<ServerIoCfg>();
		}

        /// <summary>
        /// Adds two listeners, both disabled, so nothing accepts connections until they are
        /// enabled: telnet users on port 7373 and ARC6 node peers on port 3607.
        /// </summary>
        public void LoadDefaults()
        {
            // Only the telnet listener gets login files, messages and a default DX filter; the
            // node listener keeps the property defaults.
            List.Add(new ServerIoCfg
            {
                Type = ServerIoType.Telnet,
                Description = "Telnet Users",
                Enabled = false,
                Port = 7373,
                IntroLoginFile = "PreLoginWelcome.txt",
                WelcomeLoginFile = "PostLoginWelcome.txt",
                LoginErrorMsg = @"Please enter a valid callsign: ",
                LogoutMsg = @"73 de {NODECALL}{CRLF}",
                DefaultDxFilter = "Not Skimmer"
            });

            List.Add(new ServerIoCfg
            {
                Type = ServerIoType.ArxNode,
                Description = "ARC6 Nodes",
                Enabled = false,
                Port = 3607
            });
        }
        #endregion
		#endregion

        #region Object method overrides
		/// <summary>
		/// Gives the label text shown for this node in the property grid.
		/// </summary>
		public override string ToString()
		{
			return "Server Devices - Others connect inbound to you";
		}
        #endregion
    }
	#endregion
}

/*
 * Describes one outgoing connection for XML storage and for editing in a property grid. The
 * attributes rename, describe, mask or hide properties in the grid, and XmlIgnore keeps the fixed
 * Category out of the stored file. The listener-only members of IIoDeviceCfg are implemented
 * explicitly and all return null, so they stay off the grid and read as absent through the
 * interface.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ArcInterfaces.Io
{
    /// <summary>
    /// One outgoing connection (peer link, spot feed, IRC) as stored in the server
    /// configuration. Outgoing links carry no login message files or default filters.
    /// </summary>
    [Serializable]
    public sealed class ClientIoCfg : IIoDeviceCfg
    {
        /// <summary>
        /// Used by the XML serializer and the collection editor; a new entry gets a fresh Id and
        /// starts disabled.
        /// </summary>
        public ClientIoCfg()
        {
            // Each construction draws a new Id. When the XML serializer loads a stored entry, it
            // runs this constructor and then sets the stored Id through the public setter. Enabled
            // is not set here, so it starts false.
            Id = Guid.NewGuid();
            Description = string.Empty;
            IpAddress = string.Empty;
            ConnectTo = string.Empty;
            ConnectAs = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so this entry also gets a fresh Id; null text
        /// arguments become empty.
        /// </summary>
        public ClientIoCfg(ClientIoType type, string description, bool enabled, string ipAddress, int port,
            string connectTo, string connectAs, string password)
            : this()
        {
            Type = type;
            Description = description ?? string.Empty;
            Enabled = enabled;
            IpAddress = ipAddress ?? string.Empty;
            Port = port;
            ConnectTo = connectTo ?? string.Empty;
            ConnectAs = connectAs ?? string.Empty;
            Password = password ?? string.Empty;
        }

        [Browsable(false)]
        public Guid Id { get; set; }

        [DisplayName("Protocol")]
        [Description("Protocol of the outgoing connection.")]
        public ClientIoType Type { get; set; }

        [Description("Name shown for this connection.")]
        public string Description { get; set; }

        [Description("Connect when the server starts or when Setup closes.")]
        public bool Enabled { get; set; }

        [DisplayName("Host")]
        [Description("DNS hostname or IP address of the remote node or feed.")]
        public string IpAddress { get; set; }

        [Description("TCP port of the remote node or feed.")]
        public int Port { get; set; }

        [DisplayName("Remote Node or Destination")]
        [Description("Callsign of the remote node, or the connection name of a feed or IRC channel.")]
        public string ConnectTo { get; set; }

        [DisplayName("Login Callsign")]
        [Description("Callsign sent when the remote side asks for a login.")]
        public string ConnectAs { get; set; }

        /// <summary>
        /// The grid masks the value while it is edited.
        /// </summary>
        [PasswordPropertyText(true)]
        [Description("Password sent when the remote side asks for one; leave blank if none.")]
        public string Password { get; set; }

        /// <summary>
        /// Explicit RBN feed role ("CwRtty" or "FtModes"); empty when the role follows from host
        /// and port.
        /// </summary>
        [Browsable(false)]
        public string RbnFeedRole { get; set; }

        /// <summary>
        /// Getter-only and always Client, so it is not written to the XML file; ReadOnly shows it
        /// as read-only in the grid.
        /// </summary>
        [XmlIgnore]
        [ReadOnly(true)]
        [Description("Outgoing connections are opened by this server.")]
        public IoCategoryType Category
        {
            get { return IoCategoryType.Client; }
        }

        string IIoDeviceCfg.IntroLoginFile { get { return null; } }

        string IIoDeviceCfg.WelcomeLoginFile { get { return null; } }

        string IIoDeviceCfg.LoginErrorMsg { get { return null; } }

        string IIoDeviceCfg.LogoutMsg { get { return null; } }

        string IIoDeviceCfg.DefaultDxFilter { get { return null; } }

        string IIoDeviceCfg.DefaultAnnFilter { get { return null; } }

        string IIoDeviceCfg.DefaultWxFilter { get { return null; } }

        /// <summary>
        /// Prefers Description and falls back to ConnectTo when it is empty: Description "",
        /// ConnectTo "N0DE", IpAddress "h" and Port 7300 give "N0DE (h:7300)".
        /// </summary>
        public override string ToString()
        {
            string name = string.IsNullOrEmpty(Description) ? ConnectTo : Description;
            return name + " (" + IpAddress + ":" + Port + ")";
        }
    }
}

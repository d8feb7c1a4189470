using System;

namespace ArcInterfaces.Io
{
    /// <summary>
    /// Settings of one connection device: an outgoing link (ClientIoCfg) or an incoming listener
    /// (ServerIoCfg). The message files and default filters apply to listeners; outgoing links
    /// have none.
    /// </summary>
    public interface IIoDeviceCfg
    {
        Guid Id { get; }

        /// <summary>Client for outgoing links, Server for listeners.</summary>
        IoCategoryType Category { get; }

        string Description { get; set; }

        bool Enabled { get; set; }

        string IpAddress { get; set; }

        int Port { get; set; }

        string ConnectTo { get; set; }

        string ConnectAs { get; set; }

        string Password { get; set; }

        string IntroLoginFile { get; }

        string WelcomeLoginFile { get; }

        string LoginErrorMsg { get; }

        string LogoutMsg { get; }

        string DefaultDxFilter { get; }

        string DefaultAnnFilter { get; }

        string DefaultWxFilter { get; }
    }
}

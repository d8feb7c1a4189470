using System;
using ArcInterfaces.Io;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Which listener settings of a ServerIoCfg mean something for its type. The login and
    /// logout texts and files are shown to people, so they belong to listeners that people log
    /// in to (Telnet users and radio users through AGW/BPQ); node and client listeners use none.
    /// Every other setting applies to all types.
    /// </summary>
    public static class ServerIoMessagePolicy
    {
        private static readonly string[] UserMessageProperties =
        {
            "IntroLoginFile", "WelcomeLoginFile", "LoginErrorMsg", "LogoutMsg"
        };

        public static bool IsApplicable(ServerIoType type, string propertyName)
        {
            // The listener password is asked only by the Telnet login.
            if (propertyName == "TelnetLoginPassword") return type == ServerIoType.Telnet;
            if (Array.IndexOf(UserMessageProperties, propertyName) < 0)
                return true;
            return type == ServerIoType.Telnet || type == ServerIoType.AgwBpqTcp;
        }
    }
}

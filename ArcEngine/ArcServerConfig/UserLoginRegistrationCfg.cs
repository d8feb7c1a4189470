using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Login-time reminders for missing station details, duplicate-login handling and the limit
    /// on simultaneous logins of one callsign across the cluster network.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class UserLoginRegistrationCfg
    {
        [DisplayName("Request name")]
        [Description("Remind users without a name to set it with SET/STATION NAME after login.")]
        public bool RequestName { get; set; }

        [DisplayName("Request MELMELIO")]
        [Description("Remind users without a MELMELIO to set it with SET/STATION MELMELIO after login.")]
        public bool RequestMelmelio { get; set; }

        [DisplayName("Request location")]
        [Description("Remind users without a latitude/longitude to set it with SET/STATION LATLON after login.")]
        public bool RequestLatLon { get; set; }

        [DisplayName("Request phone")]
        [Description("Remind users without a phone number to set it with SET/STATION PHONE after login.")]
        public bool RequestPhone { get; set; }

        [DisplayName("Request email")]
        [Description("Remind users without an email address to set it with SET/STATION EMAIL after login.")]
        public bool RequestEmail { get; set; }

        [DisplayName("Duplicate login")]
        [Description("Replace Existing retires an idle local Telnet session of the same callsign when it logs in again. Reject New refuses the new login while the existing session stays connected.")]
        [TypeConverter(typeof(DuplicateUserLoginConverter))]
        public DuplicateUserLogin DuplicateLogin { get; set; }

        [DisplayName("Network connection limit")]
        [Description("Maximum nodes of the PC9x network on which one user callsign may already be logged in before a new local login is refused. 0 means no limit.")]
        public int NetworkConnectionLimit { get; set; }

        /// <summary>
        /// The network limit that applies to a login of the given callsign; zero means unlimited.
        /// One limit covers every callsign, and negative settings count as zero.
        /// </summary>
        internal int NetworkLimit(string call)
        {
            return Math.Max(0, NetworkConnectionLimit);
        }

        public override string ToString()
        {
            return "User login reminders and limits";
        }
    }
}

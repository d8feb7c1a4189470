using System;
using System.Runtime.Serialization;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// A sysop's temporary hold on new local Telnet user logins for one exact IP or one base
    /// callsign (all numeric SSIDs). It keeps its original expiry across restarts, and retries
    /// never extend it. Copies handed out carry RetrySeconds as of the moment they were made.
    /// </summary>
    [DataContract]
    public sealed class ManualUserHold
    {
        internal const string IpKind = "IP";
        internal const string CallsignKind = "Callsign";

        /// <summary>"IP" or "Callsign".</summary>
        [DataMember(Order = 0)]
        public string TargetKind { get; internal set; }

        /// <summary>The normalized IP address or base callsign.</summary>
        [DataMember(Order = 1)]
        public string Target { get; internal set; }

        [DataMember(Order = 2)]
        public string Reason { get; internal set; }

        [DataMember(Order = 3)]
        public string CreatedBy { get; internal set; }

        /// <summary>UTC ticks of the expiry, as stored in the checkpoint.</summary>
        [DataMember(Order = 4)]
        internal long Expires { get; set; }

        public DateTime ExpiresUtc
        {
            get { return new DateTime(Expires, DateTimeKind.Utc); }
        }

        public int RetrySeconds { get; internal set; }

        /// <summary>Monotonic deadline; not stored, rebuilt from Expires on restore.</summary>
        internal double Deadline { get; set; }

        internal string Identity
        {
            get { return "MH:" + (TargetKind == IpKind ? "IP:" : "C:") + Target; }
        }

        internal ManualUserHold Copy(double now)
        {
            var copy = (ManualUserHold)MemberwiseClone();
            copy.RetrySeconds = Math.Max(0, (int)Math.Ceiling(Deadline - now));
            return copy;
        }
    }
}

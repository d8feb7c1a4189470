using System;

namespace ArcInterfaces.Arcx
{
    /// <summary>
    /// Login request a listener sends on an ARC6 framed link. Type is "ArcNode" for node links;
    /// ArcVersion and Capabilities are set only towards node peers.
    /// </summary>
    [Serializable]
    public class ArcLogInRqst
    {
        public ArcLogInRqst()
        {
            Call = string.Empty;
            Msg = string.Empty;
            Type = string.Empty;
        }

        public ArcLogInRqst(string call, string msg, string type)
        {
            Call = call ?? string.Empty;
            Msg = msg ?? string.Empty;
            Type = type ?? string.Empty;
        }

        /// <summary>Callsign of the sender.</summary>
        public string Call { get; set; }

        /// <summary>Status text, e.g. "Connection Registered".</summary>
        public string Msg { get; set; }

        /// <summary>"ArcNode" for a node peer; anything else is a client user.</summary>
        public string Type { get; set; }

        public string ArcVersion { get; set; }

        /// <summary>Comma-separated capability tokens (ARC_TAGS_1, ARC_WCY_1, ARC_PC9X_1).</summary>
        public string Capabilities { get; set; }
    }
}

using System;

namespace ArcInterfaces.Arcx
{
    /// <summary>
    /// Answer to an ArcLogInRqst, sent by the side that opened the ARC6 framed link.
    /// </summary>
    [Serializable]
    public class ArcLogInResp
    {
        public ArcLogInResp()
        {
            Call = string.Empty;
            Alias = string.Empty;
            Msg = string.Empty;
            Type = string.Empty;
        }

        public ArcLogInResp(string call, string alias, string msg, string type)
        {
            Call = call ?? string.Empty;
            Alias = alias ?? string.Empty;
            Msg = msg ?? string.Empty;
            Type = type ?? string.Empty;
        }

        /// <summary>Callsign of the sender.</summary>
        public string Call { get; set; }

        public string Alias { get; set; }

        /// <summary>Status text, e.g. "Connection Registered".</summary>
        public string Msg { get; set; }

        /// <summary>"ArcNode" for a node peer; anything else is a client user.</summary>
        public string Type { get; set; }

        public string ArcVersion { get; set; }

        /// <summary>Comma-separated capability tokens (ARC_TAGS_1, ARC_WCY_1, ARC_PC9X_1).</summary>
        public string Capabilities { get; set; }
    }
}

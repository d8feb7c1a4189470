using System;
using System.Globalization;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// The identity codes this node presents on PCxx links: "5960" for the current release and
    /// "5499" for peers that expect the legacy ARC6 code. The code travels in the PC18 banner, in
    /// this node's own PC19 entry and in PC92 keepalive identities.
    /// </summary>
    internal static class PcxxVersionIdentity
    {
        internal const string Current = "5960";
        internal const string Legacy = "5499";

        internal static bool IsArc(string code)
        {
            return code == Current || code == Legacy;
        }

        /// <summary>
        /// The PC18 line sent at login, e.g. "PC18^AR-Cluster Version: 6.6.1 pc9x^5960^". The
        /// " pc9x" marker offers PC9x to the peer and is left out when PC9x is not allowed.
        /// </summary>
        internal static string Banner(string longVersion, string code, bool offerPc9x)
        {
            return "PC18^AR-Cluster Version: " + longVersion + (offerPc9x ? " pc9x" : string.Empty)
                + "^" + (IsArc(code) ? code : Legacy) + "^";
        }

        /// <summary>
        /// The node identity slot of a PC92 K frame: "5" (node, here), the call, the code and the
        /// build, e.g. "5N0DE:5960:1234".
        /// </summary>
        internal static string KeepaliveIdentity(string call, string code, int build)
        {
            return "5" + call + ":" + (IsArc(code) ? code : Legacy) + ":" + Math.Max(0, build).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The version field of this node's own PC19 entry: the identity code when it is one.</summary>
        internal static string LocalPc19(string swVersion, string code)
        {
            return IsArc(code) ? code : swVersion;
        }
    }
}

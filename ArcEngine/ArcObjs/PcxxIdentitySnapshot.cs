using System;
using System.Linq;
using ArcEngine.ArcCmds.Node.Pc;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// The PCxx identity code this node presents to one peer session: "5499" (legacy ARC6) when
    /// the peer is listed in the legacy identity peers, otherwise "5960" (current). The code is
    /// taken on first use and held until Reset, so a configuration edit never changes the
    /// identity in the middle of a session. The owner serialises access.
    /// </summary>
    internal sealed class PcxxIdentitySnapshot
    {
        private string code;

        internal string Get(string peerCall, string legacyPeers)
        {
            if (code == null)
            {
                code = Resolve(peerCall, legacyPeers);
            }
            return code;
        }

        /// <summary>True when a code is held and the given list would now choose another one.</summary>
        internal bool WouldChange(string peerCall, string legacyPeers)
        {
            return code != null && code != Resolve(peerCall, legacyPeers);
        }

        internal void Reset()
        {
            code = null;
        }

        /// <summary>
        /// Entries are separated by spaces, commas or semicolons and compared without case; an
        /// entry without SSID also matches the peer's SSID forms.
        /// </summary>
        internal static string Resolve(string peerCall, string legacyPeers)
        {
            if (string.IsNullOrWhiteSpace(peerCall) || string.IsNullOrWhiteSpace(legacyPeers))
            {
                return PcxxVersionIdentity.Current;
            }
            var call = peerCall.Trim().ToUpperInvariant();
            var baseCall = UtilsCallsign.GetNoSsidCall(call);
            var listed = legacyPeers.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim().ToUpperInvariant())
                .Any(entry => entry == call || entry == baseCall);
            return listed ? PcxxVersionIdentity.Legacy : PcxxVersionIdentity.Current;
        }
    }
}

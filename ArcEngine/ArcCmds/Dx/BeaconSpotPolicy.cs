/*
 * Decides whether a spot is a beacon and whether beacon spots may go out. IsBeacon inspects the
 * call suffix and the comment. Allows lets everything through except beacon-flagged spots when the
 * DX config has BeaconOutput off.
 */
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.Dx
{
    /// <summary>
    /// Conservative feed policy: decode beacon spots, but suppress them from normal
    /// DX distribution unless an explicit operator opt-in is enabled.
    /// </summary>
    internal static class BeaconSpotPolicy
    {
        /// <summary>
        /// Recognizes beacons by call suffix or standard comment terminology (case-insensitive).
        /// </summary>
        internal static bool IsBeacon(string call, string comment)
        {
            // The suffix test ignores case, so K1ABC/b counts as a beacon.
            if (!string.IsNullOrEmpty(call) && (call.EndsWith("/B", System.StringComparison.OrdinalIgnoreCase) || call.EndsWith("/BCN", System.StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            if (string.IsNullOrEmpty(comment))
            {
                return false;
            }
            // BEACON and NCDXF match anywhere in the text, while BCN and IBP must stand as whole
            // tokens.
            return comment.IndexOf("BEACON", System.StringComparison.OrdinalIgnoreCase) >= 0
                || comment.IndexOf("NCDXF", System.StringComparison.OrdinalIgnoreCase) >= 0
                || ContainsToken(comment, "BCN")
                || ContainsToken(comment, "IBP");
        }

        internal static bool Allows(DxCfg cfg, DxCmdMsgExt spot)
        {
            // A null spot or a null config is let through.
            return spot == null || !spot.Beacon || cfg == null || cfg.BeaconOutput;
        }

        private static bool ContainsToken(string value, string token)
        {
            var index = 0;
            while (index <= value.Length - token.Length)
            {
                var found = value.IndexOf(token, index, System.StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }
                var end = found + token.Length;
                // A token boundary is a character that is not a letter or digit, or the end of the
                // string. For example, in "IBPX 20m IBP" the hit at 0 fails on X, so the search
                // resumes at 1. The hit at 9 ends the string, so the result is true.
                var startOk = found == 0 || !char.IsLetterOrDigit(value[found - 1]);
                var endOk = end == value.Length || !char.IsLetterOrDigit(value[end]);
                if (startOk && endOk)
                {
                    return true;
                }
                index = found + 1;
            }
            return false;
        }
    }
}

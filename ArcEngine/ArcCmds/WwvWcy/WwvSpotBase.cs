using System;
using System.Globalization;
using ArcInterfaces.Spots;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;

namespace ArcEngine.ArcCmds.WwvWcy
{
    /// <summary>
    /// Validates, stores and formats one WWV report. An instance holds the report of one message,
    /// so it must not be reused.
    /// </summary>
    public class WwvSpotBase
    {
        protected readonly WwvSpot Wwv = new WwvSpot();

        /// <summary>Set when the cache already held the report.</summary>
        protected bool IsDupe { get; private set; }

        /// <summary>
        /// Order: validity and policy checks, then the cache (which also rejects duplicates), then
        /// the user line, PC23 line and XML forms for distribution to every connection.
        /// </summary>
        protected bool ProcessSpot(NodeUserCmd cmd)
        {
            IsDupe = false;
            cmd.Tx.MsgType = MsgType.Wwv;

            if (!IsValidSpot(cmd))
                return false;

            Wwv.Route = cmd.Requester.Om.ThisNode.Call + "." + Wwv.Route;
            Wwv.Forecast = UtilsString.ScrubLength(Wwv.Forecast, 200);
            Wwv.Spotter = UtilsString.ScrubLength(Wwv.Spotter, 28);
            Wwv.SpotterNode = UtilsString.ScrubLength(Wwv.SpotterNode, 28);
            Wwv.Route = UtilsString.ScrubLength(Wwv.Route, 255);
            // One report per spotter and hour with the same values; the route is left out, so the
            // same report arriving over another path is a dupe.
            Wwv.DupeKey = UtilsString.ScrubKey(Wwv.Dts.ToString("yyyyMMddHH", CultureInfo.InvariantCulture) + Wwv.Spotter + Wwv.Sfi + "/" + Wwv.A + "/" + Wwv.K);

            if (cmd.Requester.Om.Caches.Wwv.AddSpot(Wwv))
            {
                SetupRejectedSpot(cmd, "Rejected [dupe] - ");
                IsDupe = true;
                return false;
            }

            cmd.Tx.Msg.Add(GetUserString());
            cmd.Tx.Pcxx = GetPc23String();
            cmd.Tx.NodeXml = Wwv.SerializeNode();
            cmd.Tx.ClientXml = Wwv.SerializeUser();
            cmd.Tx.DistroType = DistroType.ToAll;
            return true;
        }

        private bool IsValidSpot(NodeUserCmd cmd)
        {
            if (!UtilsCallsign.IsValidCallOrTelnetUserCall(Wwv.Spotter))
            {
                SetupRejectedSpot(cmd, "Rejected [invalid call] - ");
                return false;
            }

            if (cmd.Requester.Om.Caches.CallBlock.IsBlocked(Wwv.Spotter) || cmd.Requester.Om.Caches.CallBlock.IsBlocked(Wwv.SpotterNode))
            {
                SetupRejectedSpot(cmd, "Rejected [Blocked] - ");
                return false;
            }

            if (!cmd.Requester.Om.Caches.BadWord.IsOk(Wwv.Forecast))
            {
                SetupRejectedSpot(cmd, "Rejected [Bad word] - ");
                return false;
            }
            return true;
        }

        private void SetupRejectedSpot(NodeUserCmd cmd, string reason)
        {
            cmd.Tx.Msg.Add(reason + GetUserString());
            cmd.Tx.DistroType = DistroType.ToNil;
        }

        /// <summary>Example: "WWV de W1AW &lt;18&gt;:   SFI=150, A=5, K=2, No Storms -> No Storms".</summary>
        private string GetUserString()
        {
            return "WWV de " + Wwv.Spotter + " <" + Wwv.Dts.ToString("HH", CultureInfo.InvariantCulture) + ">:   SFI=" + Wwv.Sfi
                + ", A=" + Wwv.A + ", K=" + Wwv.K + ", " + Wwv.Forecast;
        }

        /// <summary>PC23^date^hour^SFI^A^K^forecast^spotter^origin node^H99^~</summary>
        private string GetPc23String()
        {
            return "PC23^" + Wwv.Dts.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) + "^" + Wwv.Dts.ToString("HH", CultureInfo.InvariantCulture)
                + "^" + Wwv.Sfi + "^" + Wwv.A + "^" + Wwv.K + "^" + Wwv.Forecast + "^" + Wwv.Spotter + "^" + Wwv.SpotterNode + "^H99^~";
        }
    }
}

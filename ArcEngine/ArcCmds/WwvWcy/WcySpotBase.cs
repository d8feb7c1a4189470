using System;
using System.Globalization;
using ArcInterfaces.Spots;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;

namespace ArcEngine.ArcCmds.WwvWcy
{
    /// <summary>
    /// Validates, stores and formats one WCY report. An instance holds the report of one message,
    /// so it must not be reused.
    /// </summary>
    public class WcySpotBase
    {
        protected readonly WcySpot Wcy = new WcySpot();

        /// <summary>
        /// Order: validity and policy checks, then the cache, which keeps one report per report
        /// time and so rejects duplicates, then the user line, PC73 line and node XML. Only peers
        /// that support WCY get the XML form.
        /// </summary>
        protected bool ProcessSpot(NodeUserCmd cmd)
        {
            Wcy.IsDupe = false;
            cmd.Tx.MsgType = MsgType.Wcy;

            if (!IsValidSpot(cmd))
                return false;

            Wcy.ReceivedDts = DateTime.UtcNow;
            Wcy.Route = cmd.Requester.Om.ThisNode.Call + "." + Wcy.Route;
            Wcy.SolarActivity = UtilsString.ScrubLength(Wcy.SolarActivity, 10);
            Wcy.GeomagneticField = UtilsString.ScrubLength(Wcy.GeomagneticField, 10);
            Wcy.Aurora = UtilsString.ScrubLength(Wcy.Aurora, 10);
            Wcy.Spotter = UtilsString.ScrubLength(Wcy.Spotter, 28);
            Wcy.SpotterNode = UtilsString.ScrubLength(Wcy.SpotterNode, 28);
            Wcy.Route = UtilsString.ScrubLength(Wcy.Route, 255);

            if (cmd.Requester.Om.Caches.Wcy.AddSpot(Wcy))
            {
                SetupRejectedSpot(cmd, "Rejected [dupe] - ");
                Wcy.IsDupe = true;
                return false;
            }

            cmd.Tx.Msg.Add(GetUserString());
            cmd.Tx.Pcxx = GetPc73String();
            cmd.Tx.NodeXml = Wcy.SerializeNode();
            cmd.Tx.DistroType = DistroType.ToAll;
            return true;
        }

        private bool IsValidSpot(NodeUserCmd cmd)
        {
            if (!UtilsCallsign.IsValidCallOrTelnetUserCall(Wcy.Spotter))
            {
                SetupRejectedSpot(cmd, "Rejected [invalid call] - ");
                return false;
            }

            if (cmd.Requester.Om.Caches.CallBlock.IsBlocked(Wcy.Spotter) || cmd.Requester.Om.Caches.CallBlock.IsBlocked(Wcy.SpotterNode))
            {
                SetupRejectedSpot(cmd, "Rejected [Blocked] - ");
                return false;
            }
            return true;
        }

        private void SetupRejectedSpot(NodeUserCmd cmd, string reason)
        {
            cmd.Tx.Msg.Add(reason + GetUserString());
            cmd.Tx.DistroType = DistroType.ToNil;
        }

        /// <summary>Example: "WCY de DK0WCY-1 &lt;14&gt; : K=3 expK=2 A=9 R=15 SFI=81 SA=qui GMF=act Au=no".</summary>
        private string GetUserString()
        {
            return "WCY de " + Wcy.Spotter + " <" + Wcy.ReportDts.ToString("HH", CultureInfo.InvariantCulture) + "> : K=" + Wcy.K
                + " expK=" + Wcy.ExpectedK + " A=" + Wcy.A + " R=" + Wcy.R + " SFI=" + Wcy.Sfi
                + " SA=" + Wcy.SolarActivity + " GMF=" + Wcy.GeomagneticField + " Au=" + Wcy.Aurora;
        }

        /// <summary>PC73^date^hour^SFI^A^K^expK^R^SA^GMF^Au^spotter^origin node^H99^~</summary>
        private string GetPc73String()
        {
            return "PC73^" + Wcy.ReportDts.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) + "^" + Wcy.ReportDts.ToString("HH", CultureInfo.InvariantCulture)
                + "^" + Wcy.Sfi + "^" + Wcy.A + "^" + Wcy.K + "^" + Wcy.ExpectedK + "^" + Wcy.R + "^" + Wcy.SolarActivity
                + "^" + Wcy.GeomagneticField + "^" + Wcy.Aurora + "^" + Wcy.Spotter + "^" + Wcy.SpotterNode + "^H99^~";
        }
    }
}

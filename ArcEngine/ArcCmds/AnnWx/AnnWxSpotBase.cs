/*
 * Holds the pipeline that every announcement and weather command runs on its AnnWx spot once a
 * derived class has filled the fields. ProcessSpot validates the spotter and text, adds country,
 * continent and state, assigns an id and route, and truncates the fields. It then asks the Ann or
 * Wx cache whether the spot is a dupe. On acceptance it writes the PC12 and AR19 node strings, the
 * user line and both XML forms into cmd.Tx; on rejection it adds a reason line and sets
 * DistroType.ToNil.
 */
using System;
using System.Reflection;
using ArcInterfaces;
using ArcInterfaces.Spots;
using ArcShared;
using ArcShared.ExtensionMethods;
using log4net;
using System.Globalization;
using static System.Reflection.MethodBase;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.AnnWx
{
    public class AnnWxSpotBase 
    {
        private static readonly ILog _log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This counter is static, so spot ids rise across every instance of every derived class.
        /// </summary>
        private static int _id = 0;

        /// <summary>
        /// Each command object has its own spot, and derived Exec methods set its fields before
        /// ProcessSpot reads them.
        /// </summary>
        protected readonly AnnWxSpot AnnWx;

        public AnnWxSpotBase()
        {
            AnnWx = new AnnWxSpot {To = "All"};
        }

        /// <summary>
        /// This runs after the dupe key is built, so the key uses the untruncated values. Each
        /// field has its own ScrubLength limit, such as 200 for Msg and 2 for state.
        /// </summary>
        private void PostScrub()
        {
            AnnWx.To = UtilsString.ScrubLength(AnnWx.To, 50);
            AnnWx.Msg = UtilsString.ScrubLength(AnnWx.Msg, 200);
            AnnWx.Spotter = UtilsString.ScrubLength(AnnWx.Spotter, 28);
            AnnWx.SpotterNode = UtilsString.ScrubLength(AnnWx.SpotterNode, 28);
            AnnWx.SpotterCty = UtilsString.ScrubLength(AnnWx.SpotterCty, 5);
            AnnWx.SpotterState = UtilsString.ScrubLength(AnnWx.SpotterState, 2);
            AnnWx.SpotterCont = UtilsString.ScrubLength(AnnWx.SpotterCont, 2);
            AnnWx.Route = UtilsString.ScrubLength(AnnWx.Route, 255);
        }

        /// <summary>
        /// All objects doing a spot/wx use this method.
        /// </summary>
        protected bool ProcessSpot(NodeUserCmd cmd)
        {
            // IsDupe is reset first so that a false result from validation is never taken for a
            // dupe.
            AnnWx.IsDupe = false;

            if (!IsValidSpot(cmd))   
                return false;            
            
            // These feed names get a fixed Web identity instead of a country and callbook lookup.
            if (AnnWx.Spotter.ToUpper() == "M-BAND" || 
                AnnWx.Spotter.ToUpper() == "50PROP" || 
                AnnWx.Spotter.ToUpper() == "SOLARMONITOR")
            {
                AnnWx.Spotter = "Web";
                AnnWx.SpotterCont = "NA";
                AnnWx.SpotterCty = "K";
                AnnWx.SpotterState = "TX";
            }
            else
            {
                var s = cmd.Requester.Om.Caches.Cty.CtyInfoFromCall(AnnWx.Spotter);
                if (s != null)
                {
                    AnnWx.SpotterCont = s.Continent;
                    AnnWx.SpotterCty = s.Cty;
                }

                // The state is looked up only for spotters whose country resolved to K or VE.
                if (AnnWx.SpotterCty == "K" || AnnWx.SpotterCty == "VE")
                {
                    var r = cmd.Requester.Om.Caches.UsVeCallbook.Search(AnnWx.Spotter, AnnWx.SpotterCty);
                    if (r != null)
                    {
                        AnnWx.SpotterState = r.State;
                    }
                }
            }
            
            cmd.Tx.AddId = false;
            if (AnnWx.To == "*")
            {
                AnnWx.To = "ALL";
            }

            // The key is built from To, spotter, text and node before PostScrub and before the
            // route prefix. Route is not part of it, so the same text arriving by another path
            // still counts as a dupe.
            AnnWx.DupeKey = (AnnWx.To + AnnWx.Spotter + AnnWx.Msg + AnnWx.SpotterNode).ScrubKey();
            AnnWx.Id = _id++;
            cmd.Tx.Id = AnnWx.Id;
            AnnWx.Route = cmd.Requester.Om.ThisNode.Call + "." + AnnWx.Route;
            PostScrub();

            bool isDupe;

            // A WxFlag of "1" selects the weather cache and message type, and any other value is
            // treated as an announcement. AddSpot returning true means the spot was a dupe.
            if (AnnWx.WxFlag == "1")
            {
                isDupe = cmd.Requester.Om.Caches.Wx.AddSpot(AnnWx);
                cmd.Tx.MsgType = MsgType.Wx;
            }
            else
            {
                isDupe = cmd.Requester.Om.Caches.Ann.AddSpot(AnnWx);
                cmd.Tx.MsgType = MsgType.Ann;
            }

            if (isDupe)
            {
                SetupRejectedSpot(cmd, "Rejected [dupe] - ");
                AnnWx.IsDupe = true;
                return false;
            }

            BuildPc12Ar19Str(cmd, false);
            cmd.Tx.Msg.Add(GetUserString());
            cmd.Tx.NodeXml = AnnWx.SerializeNode();
            cmd.Tx.ClientXml = AnnWx.SerializeClient();

            return true;
        }

        private void SetupRejectedSpot(NodeUserCmd cmd, string reason)
        {
            // Each rejection, whatever the reason, increments TenMinuteDxDupeCnt.
            cmd.Tx.Msg.Add(reason + GetUserString());
            cmd.Requester.Io.TenMinuteDxDupeCnt++;
            cmd.Tx.DistroType = DistroType.ToNil;
        }

        private bool IsValidSpot(NodeUserCmd cmd)
        {
            // The checks run in order, stop at the first failure, and see the raw fields before
            // PostScrub.
            if (AnnWx.Spotter.Length < 3)
            {
                SetupRejectedSpot(cmd, "Rejected [call length] - ");
                return false;
            }

            if (!AnnWx.Spotter.IsValidCallOrTelnetUserCall())
            {
                SetupRejectedSpot(cmd, "Rejected [invalid length] - ");
                return false;
            }

            if (cmd.Requester.Om.Caches.CallBlock.IsBlocked(AnnWx.Spotter))
            {
                SetupRejectedSpot(cmd, "Rejected [Blocked] - ");
                return false;
            }

            if (!cmd.Requester.Om.Caches.BadWord.IsOk(AnnWx.Msg))
            {
                SetupRejectedSpot(cmd, "Rejected [Bad word] - ");
                return false;
            }
            return true;
        }

        private string GetUserString()
        {
            // The HHmmZ stamp comes from the current UTC clock, not AnnWx.Dts, and weather lines
            // leave out the To target.
            if (AnnWx.WxFlag == "1")
                return "WX de " + AnnWx.Spotter + " <" + DateTime.UtcNow.ToString("HHmmZ", CultureInfo.InvariantCulture) + "> : " + AnnWx.Msg;
            else
                return "To " + AnnWx.To + " de " + AnnWx.Spotter + " <" + DateTime.UtcNow.ToString("HHmmZ", CultureInfo.InvariantCulture) + "> : " + AnnWx.Msg;
        }


        /// <summary>
        /// Builds the PC12 and AR19 node strings for this announcement or weather message.
        /// </summary>
        private void BuildPc12Ar19Str(NodeUserCmd cmd, bool bNoHop)
        {
            // ALL in any case becomes * on the wire. For example, spotter K1ABC, To ALL, text hi,
            // a one-space sysop flag, node N1XYZ and wx 0 give PC12^K1ABC^*^hi^ ^N1XYZ^0^H99^~.
            var strTo = string.Equals(AnnWx.To, "ALL", StringComparison.OrdinalIgnoreCase) ? "*" : AnnWx.To;
            var s = AnnWx.Spotter + "^" + strTo + "^" + AnnWx.Msg + "^";
            s += AnnWx.SysopFlag + "^" + AnnWx.SpotterNode + "^" + AnnWx.WxFlag + "^";

            // ProcessSpot always passes false, so the H99 form is what gets built.
            if (bNoHop)
            {
                cmd.Tx.Pcxx = "PC12^" + s + "^~";
                cmd.Tx.Arxx = "AR19^1^" + s + AnnWx.SpotterCty + "^" + AnnWx.SpotterState + "^^~";
            }
            else
            {
                cmd.Tx.Pcxx = "PC12^" + s + "H99^~";
                cmd.Tx.Arxx = "AR19^1^" + s + AnnWx.SpotterCty + "^" + AnnWx.SpotterState + "^H99^~";     
            }
        }
    }
}

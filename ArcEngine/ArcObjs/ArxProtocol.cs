/*
 * Implements the ARX side of node and client links: the capability tokens exchanged at login, the
 * renaming of outbound node tags, the dispatch of each inbound message, and the two login
 * handshakes. OnRx is the entry point for every received message. It sends login requests and
 * responses to their handlers and everything else to the node command processor. Each handler
 * admits the peer's identity, records its version and capabilities, may switch the link to PC9x,
 * then completes login, logs it, updates the UI and replies or sends WWV data. The connection
 * flags these steps set (SignedIn, UseArcTags, SupportsArxWcy, ArxPc9xSelected) decide how later
 * messages are filtered.
 */
using System;
using ArcInterfaces.Io;
using ArcEngine.ArcObjs.Log;
using log4net;

using ArcInterfaces.Arcx;

namespace ArcEngine.ArcObjs
{
    public static class ArxProtocol
    {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Exact tokens compared in capability lists; the comparison is ordinal, so case matters.
        /// </summary>
        internal const string ArcTagCapability = "ARC_TAGS_1", WcyCapability = "ARC_WCY_1", Pc9xCapability = "ARC_PC9X_1";
        /// <summary>
        /// Tags and WCY are always offered; PC9x is only appended per connection by
        /// CapabilitiesFor.
        /// </summary>
        internal const string LocalCapabilities = ArcTagCapability + "," + WcyCapability;
        internal static string LocalVersion { get { return typeof(ArxProtocol).Assembly.GetName().Version.ToString(); } }
        /// <summary>
        /// For example this yields "ARC_TAGS_1,ARC_WCY_1", or "ARC_TAGS_1,ARC_WCY_1,ARC_PC9X_1"
        /// when CanPreferPc9x is true.
        /// </summary>
        internal static string CapabilitiesFor(ArcConnect connection) { return LocalCapabilities + (CanPreferPc9x(connection) ? "," + Pc9xCapability : ""); }
        internal static bool CanPreferPc9x(ArcConnect connection) {
            // Any missing link in the chain from connection to Pc9x means PC9x is not preferred.
            if (connection == null || connection.Om == null || connection.Om.Pc9x == null) return false;
            // All four must hold: the link is an ARX node link, and PC9x, the node user protocol
            // and the preference for Arc6 are all enabled in config.
            ArcServerConfig.PcxxCfg cfg = connection.Om.ArcServerCfg.PcxxCfg; return connection.ConnectState == ArcInterfaces.ConnectStateType.ArxNode && cfg.EnablePc9x && cfg.EnableNodeUserProtocol && cfg.PreferPc9xForArc6;
        }
        internal static bool SupportsPc9x(string capabilities) { return SupportsCapability(capabilities, Pc9xCapability); }
        internal static bool SupportsArcTags(string capabilities) { return SupportsCapability(capabilities, ArcTagCapability); }
        internal static bool SupportsWcy(string capabilities) { return SupportsCapability(capabilities, WcyCapability); }
        static bool SupportsCapability(string capabilities, string capability) {
            // Null, empty or over-long lists (more than 256 characters) count as supporting
            // nothing.
            if (string.IsNullOrEmpty(capabilities) || capabilities.Length > 256) return false;
            // Each comma-separated token is trimmed first, so "ARC_TAGS_1, ARC_WCY_1" still
            // matches the WCY token.
            foreach (string item in capabilities.Split(',')) if (string.Equals(item.Trim(), capability, StringComparison.Ordinal)) return true; return false;
        }
        internal static string OutboundNodeTag(string xml, bool useArcTags) {
            // Only the four known node tags are renamed. For example,
            // <WELVONEX_Node_Dx>…</WELVONEX_Node_Dx> becomes <ARC_Node_Dx>…</ARC_Node_Dx>. Any
            // other message is returned unchanged.
            if (!useArcTags || string.IsNullOrEmpty(xml) || !xml.StartsWith("<WELVONEX_Node_", StringComparison.Ordinal)) return xml;
            // The name runs from after '<' to the first '>', so an opening tag with attributes
            // yields a longer name, fails the list check below and is left as is.
            int close=xml.IndexOf('>'); if(close<0) return xml; string original=xml.Substring(1,close-1);
            if (original != "WELVONEX_Node_Dx" && original != "WELVONEX_Node_AnnWx" && original != "WELVONEX_Node_Wwv" && original != "WELVONEX_Node_Wcy") return xml;
            // Only the prefix changes, e.g. "WELVONEX_Node_Wwv" becomes "ARC_Node_Wwv".
            string replacement="ARC_"+original.Substring("WELVONEX_".Length);
            // The opening tag is rebuilt from the '>' onward, and every closing tag with the exact
            // old name is replaced as well.
            return "<"+replacement+xml.Substring(close).Replace("</"+original+">","</"+replacement+">");
        }
        public static void OnRx(ArcConnect arcBase, string msg)
        {
            try
            {
                // Once PC9x is selected, only lines starting with "PC" or fallback notices are
                // executed; anything else is dropped without a log entry.
                if (arcBase.ArxPc9xSelected)
                {
                    if (msg.StartsWith("PC", StringComparison.Ordinal) || ArcCmds.Node.Pc.Pc9xService.IsFallbackNotice(msg)) new ArcCmds.NodeProcessor.NodeCmdProcessor(arcBase.Om).Execute(msg, arcBase);
                    return;
                }
                string first = ArcShared.ArcUtils.UtilsXml.GetFirstTag(msg);
                // ARC-tagged node messages are accepted only after negotiation has set UseArcTags,
                // and WCY messages in either naming only after SupportsArxWcy is set; otherwise
                // they are logged and dropped.
                if (first.StartsWith("ARC_Node_", StringComparison.Ordinal) && !arcBase.UseArcTags) { _log.Warn("ARX ARC-tagged node message before capability negotiation from " + arcBase.Call); return; }
                if ((first == "ARC_Node_Wcy" || first == "WELVONEX_Node_Wcy") && !arcBase.SupportsArxWcy) { _log.Warn("ARX WCY message before capability negotiation from " + arcBase.Call); return; }
                switch (first)
                {
                    case "WELVONEX_LoginRqst": OnRxArcLogInRqst(arcBase, msg); break;
                    case "WELVONEX_LoginResp": OnRxArcLogInResp(arcBase, msg); break;
                    default:
                        ArcCmds.NodeProcessor.NodeCmdProcessor ncProcessor = new ArcCmds.NodeProcessor.NodeCmdProcessor(arcBase.Om);
                        ncProcessor.Execute(msg, arcBase);
                        break;
                }
            }
            catch (Exception)
            {
                // Any failure is logged with the link description and call; only a link that has
                // not yet signed in loses its identity reservation and is disconnected.
                _log.Warn(arcBase.Io.IoCfg.Description + ":" + arcBase.Call);
                if (!arcBase.SignedIn)
                {
                    arcBase.Om.LoginIdentities.Release(arcBase.Id);
                    arcBase.Io.Disconnect();
                }
            }
        }
        /// <summary>
        /// Handles a peer's login request: validates it against the link type, admits and fixes the
        /// call, records capabilities, completes login and sends the login response.
        /// </summary>
        public static void OnRxArcLogInRqst(ArcConnect arcBase, string xml)
        {
            ArcLogInRqst rqst = new ArcLogInRqst();


            ArcShared.ExtensionMethods.Login.ArcLogInRqstExt.DeserializeNode(rqst, xml);
            // The request is parsed first, but a repeat request on an already signed-in link is
            // ignored.
            if (arcBase.SignedIn) return;
            bool nodePeer=arcBase.ConnectState == ArcInterfaces.ConnectStateType.ArxNode || arcBase.ArxPc9xSelected, clientType=(rqst.Type=="ArcNode");
            // A node link must receive an "ArcNode" request and a user link must not; a mismatch
            // disconnects.
            if (nodePeer != clientType) { arcBase.Io.Disconnect(); return; }
            // Node peers are stored under the canonical form of the call they sent, while users
            // keep the call already held by the connection; a failed admission returns without
            // further steps.
            if (clientType) { if (!arcBase.TryAdmitPeerIdentity(rqst.Call)) return; rqst.Call = LoginIdentityAdmission.Canonical(rqst.Call); } else { if (!arcBase.TryAdmitUserIdentity(rqst.Call)) return; rqst.Call = arcBase.Call; }
            arcBase.Call = rqst.Call;
            // Capabilities are recorded before SelectArxPc9x, which reads the same capability list
            // to decide on PC9x.
            arcBase.SetArxPeerCapabilities(rqst.ArcVersion, rqst.Capabilities, rqst.Type=="ArcNode");
            arcBase.Cfg.Call = rqst.Call;
            arcBase.SelectArxPc9x(rqst.Capabilities, rqst.Type=="ArcNode");
            if (!arcBase.TryCompleteIdentityLogin()) return;

            _log.Info(arcBase.Io.IoCfg.Description + ":" + arcBase.Call);

            LogEntry logEntry = new LogEntry(arcBase.Io, arcBase.Call, "Connected");
            arcBase.Om.Caches.Log.Add(logEntry);

            //Gui
            if (arcBase.Om.Ui != null)
                arcBase.Om.Ui.AddLocalConnect(new ArcInterfaces.Ui.LocalConnect(arcBase.Call, arcBase.Id, ArcInterfaces.Ui.UiConnectType.Arc6NodeOut));

            ArcLogInResp resp = new ArcLogInResp(arcBase.Om.ThisNode.Call, string.Empty, "Connection Registered", "ArcNode");
            // Version and capabilities go only into node replies on node or PC9x links; a link
            // already on PC9x always advertises PC9x, others let CapabilitiesFor decide.
            if (rqst.Type == "ArcNode"&&(arcBase.ConnectState==ArcInterfaces.ConnectStateType.ArxNode||arcBase.ArxPc9xSelected)) { resp.ArcVersion=LocalVersion; resp.Capabilities=arcBase.ArxPc9xSelected ? LocalCapabilities+","+Pc9xCapability : CapabilitiesFor(arcBase); }

            string xmlResp = ArcShared.ExtensionMethods.Login.ArcLogInRespExt.SerializeNode(resp);
            arcBase.Send(xmlResp);
            // The XML response is sent before PC9x is started on the link.
            arcBase.StartArxPc9x();
        }
        /// <summary>
        /// Sends each row of the WWV cache table from GetDataTable(string.Empty, 5) to the client
        /// as a user-format WWV spot, with empty route and dupe key.
        /// </summary>
        private static void SendRecentWwv(ArcConnect client)
        {
            try
            {
                System.Data.DataTable dt = client.Om.Caches.Wwv.GetDataTable(string.Empty, 5);
                if (dt == null) return;
                
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    ArcInterfaces.Spots.WwvSpot spot = new ArcInterfaces.Spots.WwvSpot();
                    spot.Sfi = dr["Sfi"].ToString();
                    spot.A = dr["A"].ToString();
                    spot.K = dr["K"].ToString();
                    spot.Forecast = dr["Forecast"].ToString();
                    spot.Spotter = dr["Spotter"].ToString();
                    spot.SpotterNode = dr["SpotterNode"].ToString();
                    spot.Route = string.Empty;
                    spot.DupeKey = string.Empty;
                    // DTS is read through its string form, so the conversion uses the current
                    // culture's date parsing.
                    spot.Dts = Convert.ToDateTime(dr["DTS"].ToString());

                    string xml = ArcShared.ExtensionMethods.WwvSpotExt.SerializeUser(spot);
                    client.Send(xml);
                }
            }
            catch (Exception ex)
            {
                // A failure on any row is logged and the remaining rows are not sent.
                _log.Warn(ex.Message);
            }
        }
        /// <summary>
        /// Handles the login response to our own request, with the same link-type check, admission
        /// and capability steps as the request handler, plus a location lookup and the peer's
        /// alias.
        /// </summary>
        public static void OnRxArcLogInResp(ArcConnect arcBase, string xml)
        {
            ArcLogInResp resp = new ArcLogInResp();
            ArcShared.ExtensionMethods.Login.ArcLogInRespExt.DeserializeNode(resp, xml);
            if (arcBase.SignedIn) return;
            bool nodePeer=arcBase.ConnectState == ArcInterfaces.ConnectStateType.ArxNode || arcBase.ArxPc9xSelected, clientType=(resp.Type=="ArcNode");
            if (nodePeer != clientType) { arcBase.Io.Disconnect(); return; }
            // On links that are neither node, PC9x nor ARX client no admission is made and the
            // call from the response is used as sent.
            if (arcBase.ConnectState == ArcInterfaces.ConnectStateType.ArxNode || arcBase.ArxPc9xSelected) { if (!arcBase.TryAdmitPeerIdentity(resp.Call)) return; resp.Call = LoginIdentityAdmission.Canonical(resp.Call); }
            else if (arcBase.ConnectState == ArcInterfaces.ConnectStateType.ArxClient) { if (!arcBase.TryAdmitUserIdentity(resp.Call)) return; resp.Call = arcBase.Call; }
            arcBase.Call = resp.Call;
            arcBase.LookUpLocation();
            arcBase.SetArxPeerCapabilities(resp.ArcVersion, resp.Capabilities, resp.Type == "ArcNode");
            arcBase.Cfg.Call = resp.Call;
            arcBase.Alias = resp.Alias;
            arcBase.SelectArxPc9x(resp.Capabilities, resp.Type == "ArcNode");
            if (!arcBase.TryCompleteIdentityLogin()) return;

           _log.Info(arcBase.Io.IoCfg.Description + ":" + arcBase.Call);

           LogEntry logEntry = new LogEntry(arcBase.Io, arcBase.Call, "Connected");
            arcBase.Om.Caches.Log.Add(logEntry);

            // Client links start the web service task, register an inbound client in the UI and
            // get the WWV data; all other links register as an inbound node.
            if (arcBase.ConnectState == ArcInterfaces.ConnectStateType.ArxClient)
            {
                new ArcWebService(arcBase.Om).Process();
                if (arcBase.Om.Ui != null)
                    arcBase.Om.Ui.AddLocalConnect(new ArcInterfaces.Ui.LocalConnect(arcBase.Call, arcBase.Id, ArcInterfaces.Ui.UiConnectType.Arc6ClientIn));

                SendRecentWwv(arcBase);
            }
            else
            {
                //Gui
                if (arcBase.Om.Ui != null)
                    arcBase.Om.Ui.AddLocalConnect(new ArcInterfaces.Ui.LocalConnect(arcBase.Call, arcBase.Id, ArcInterfaces.Ui.UiConnectType.Arc6NodeIn));
            }
            // PC9x starts only after all login bookkeeping is done.
            arcBase.StartArxPc9x();
        }
	}
}

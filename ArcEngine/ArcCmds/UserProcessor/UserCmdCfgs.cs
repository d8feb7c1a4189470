/*
 * Builds the fixed table of operator command phrases that the user command processor works from.
 * Each entry pairs a mixed-case phrase a user types with the name of the handler it resolves to.
 * The constructor creates List and fills it in one pass through Init, so the table is complete as
 * soon as an instance exists. Within this class nothing adds to List after construction. Many
 * phrases share one handler name: the option-specific SHow forms point at the matching Options
 * handler, and the HElp forms point at names ending in Help.
 */
using System.Collections.Generic;
using ArcInterfaces.Io;

namespace ArcEngine.ArcCmds.UserProcessor
{
	/// <summary>
	/// operator commands to parse
	/// </summary>
	internal sealed class UserCmdCfgs
	{
        #region Public Methods

        /// <summary>
        /// Gets or sets the list.
        /// </summary>
        /// <value>
        /// The list.
        /// </value>
        internal List<UserCmdCfg> List;

        /// <summary>
        /// Create a new instance of <see cref="UserCmdCfgs" /> class.
        /// </summary>
        internal UserCmdCfgs()
        {
            // List must exist before Init runs, because every step of Init calls List.Add.
            // Swapping these two lines would throw a NullReferenceException on the first Add.
            List = new List<UserCmdCfg>();
            // Init runs once per instance, so each UserCmdCfgs holds its own list with the same
            // entries rather than sharing one table.
            Init();
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Init this instance.
        /// </summary>
        private void Init()
		{			
			// Entries are grouped by topic, and a topic's HElp forms mostly follow its action
			// phrases. Each phrase is passed exactly as written, casing included, and UserCmdCfg
			// decides how that casing is read. New entries should copy the pattern of their
			// neighbours.
			List.Add(new UserCmdCfg("HElp", "Help"));

			// DXTEST and Dx are separate phrases with separate handler names, so the longer phrase
			// is its own entry and does not reach DxSpotUser.
			List.Add(new UserCmdCfg("DXTEST", "DxTest"));
            List.Add(new UserCmdCfg("Dx", "DxSpotUser"));

			// A phrase that extends another is a distinct entry. SHow Dx maps to ShowDx, while
			// SHow Dx Options maps to ShowDxOptions.
			List.Add(new UserCmdCfg("SHow Dx", "ShowDx"));
			List.Add(new UserCmdCfg("SHow Dx Options", "ShowDxOptions"));
			List.Add(new UserCmdCfg("SEt Dx COUnt", "SetDxCount"));
			List.Add(new UserCmdCfg("SEt Dx EXTension", "SetDxExtension"));
			List.Add(new UserCmdCfg("SEt Dx Default", "SetDxDefault"));			
			List.Add(new UserCmdCfg("SEt Dx Filter", "SetDxFilter"));

			// The four saved-filter actions each have their own handler name, but their four HElp
			// forms below all share SavedDxFiltersHelp, so one help handler serves the whole set.
			List.Add(new UserCmdCfg("SAve Dx Filter", "SaveDxFilter"));
			List.Add(new UserCmdCfg("LOad Dx Filter", "LoadDxFilter"));
			List.Add(new UserCmdCfg("LIst Dx Filters", "ListDxFilters"));
			List.Add(new UserCmdCfg("DElete Dx Filter", "DeleteDxFilter"));
			List.Add(new UserCmdCfg("HElp SAve Dx Filter", "SavedDxFiltersHelp"));
			List.Add(new UserCmdCfg("HElp LOad Dx Filter", "SavedDxFiltersHelp"));
			List.Add(new UserCmdCfg("HElp LIst Dx Filters", "SavedDxFiltersHelp"));
			List.Add(new UserCmdCfg("HElp DElete Dx Filter", "SavedDxFiltersHelp"));

			List.Add(new UserCmdCfg("SEt Dx Mode", "SetDxMode"));
			List.Add(new UserCmdCfg("SEt Dx Output", "SetDxOutput"));
            List.Add(new UserCmdCfg("SEt Beacon Output", "SetBeaconOutput"));
            List.Add(new UserCmdCfg("SHow Beacon OUtput", "ShowBeaconOutput"));
            List.Add(new UserCmdCfg("SHow Dx Filter", "ShowDxFilter"));			
			List.Add(new UserCmdCfg("HElp SHow Dx Filter", "ShowDxFilterHelp"));

			// PRINT DX FILTERS is written wholly in upper case, unlike the mixed-case phrases
			// around it, and is passed on unchanged like every other entry.
			List.Add(new UserCmdCfg("PRINT DX FILTERS", "PrintDxFilters"));
			List.Add(new UserCmdCfg("HElp PRINT DX FILTERS", "PrintDxFiltersHelp"));

			// Each option-specific SHow Dx form reaches the same handler as SHow Dx Options, so
			// COUnt, EXTension, Mode and OUtput all map to ShowDxOptions. A new option needs only
			// another line here pointing at that name.
			List.Add(new UserCmdCfg("SHow Dx COUnt", "ShowDxOptions"));
			List.Add(new UserCmdCfg("SHow Dx EXTension", "ShowDxOptions"));
			List.Add(new UserCmdCfg("SHow Dx Mode", "ShowDxOptions"));
			List.Add(new UserCmdCfg("SHow Dx OUtput", "ShowDxOptions"));

			List.Add(new UserCmdCfg("HElp Dx", "DxHelp"));
			List.Add(new UserCmdCfg("HElp DXTEST", "DxTestHelp"));
			List.Add(new UserCmdCfg("HElp SHow Dx", "ShowDxHelp"));
			// Beacon help is reached by two unrelated phrases. HElp SHow Dx BeaconS reuses
			// ShowDxHelp, while HElp BeaconS goes to SetBeaconOutputHelp.
			List.Add(new UserCmdCfg("HElp SHow Dx BeaconS", "ShowDxHelp"));
			List.Add(new UserCmdCfg("HElp BeaconS", "SetBeaconOutputHelp"));
            List.Add(new UserCmdCfg("HElp SHow FILter", "ShowDxFilterHelp"));
			List.Add(new UserCmdCfg("HElp SHow Dx Options", "ShowDxOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Dx COUnt", "ShowDxOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Dx EXTension", "ShowDxOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Dx Mode", "ShowDxOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Dx OUtput", "ShowDxOptionsHelp"));

			// Each HElp phrase repeats the wording of the command it describes after HElp. For
			// example, HElp SEt Dx COUnt pairs with SEt Dx COUnt and maps to SetDxCountHelp, the
			// command's handler name plus Help.
			List.Add(new UserCmdCfg("HElp SEt Dx COUnt", "SetDxCountHelp"));
			List.Add(new UserCmdCfg("HElp SEt Dx Filter", "SetDxFilterHelp"));
			List.Add(new UserCmdCfg("HElp SEt Dx Output", "SetDxOutputHelp"));
            List.Add(new UserCmdCfg("HElp SEt Beacon Output", "SetBeaconOutputHelp"));
            List.Add(new UserCmdCfg("HElp SHow Beacon OUtput", "SetBeaconOutputHelp"));
            List.Add(new UserCmdCfg("HElp SEt Dx Mode", "SetDxModeHelp"));
			List.Add(new UserCmdCfg("HElp SEt Dx EXTension", "SetDxExtensionHelp"));
			List.Add(new UserCmdCfg("HElp SEt Dx Default", "SetDxDefaultHelp"));			
			// HElp SEt Dx on its own maps to SetDxHelp, separate from the per-setting help names
			// above it.
			List.Add(new UserCmdCfg("HElp SEt Dx", "SetDxHelp"));


			// SHow FILter is a shorter second phrase for the same ShowDxFilter handler as SHow Dx
			// Filter, and its help form appears earlier in the table.
			List.Add(new UserCmdCfg("SHow FILter", "ShowDxFilter"));

			// The underscore in DX_ARpc is part of the phrase as passed.
			List.Add(new UserCmdCfg("SEt DX_ARpc", "SetDxArPc"));
			List.Add(new UserCmdCfg("HElp SEt DX_ARpc", "SetDxArPcHelp"));
			
						
			// Announce follows the Dx layout: a local form and a Full form, SEt and SHow options,
			// per-option SHow forms sharing one Options handler, and a HElp form for each.
			List.Add(new UserCmdCfg("Announce", "AnnLocalUser"));
			List.Add(new UserCmdCfg("Announce Full", "AnnFullUser"));
			List.Add(new UserCmdCfg("SHow Announce", "ShowAnn"));
			List.Add(new UserCmdCfg("SHow Announce Options", "ShowAnnOptions"));
			List.Add(new UserCmdCfg("SEt Announce Count", "SetAnnCount"));
			List.Add(new UserCmdCfg("SEt Announce Default", "SetAnnDefault"));
			List.Add(new UserCmdCfg("SEt Announce Filter", "SetAnnFilter"));
			List.Add(new UserCmdCfg("SEt Announce Mode", "SetAnnMode"));
			List.Add(new UserCmdCfg("SEt Announce Output", "SetAnnOutput"));
			List.Add(new UserCmdCfg("SEt Announce Wrap", "SetAnnWrap"));
			// As with Dx, every option-specific SHow Announce form maps to ShowAnnOptions.
			List.Add(new UserCmdCfg("SHow Announce Count", "ShowAnnOptions"));
			List.Add(new UserCmdCfg("SHow Announce Filter", "ShowAnnOptions"));
			List.Add(new UserCmdCfg("SHow Announce Mode", "ShowAnnOptions"));
			List.Add(new UserCmdCfg("SHow Announce OUtput", "ShowAnnOptions"));
			List.Add(new UserCmdCfg("HElp Announce", "AnnHelp"));
			List.Add(new UserCmdCfg("HElp Announce Full", "AnnFullHelp"));

			List.Add(new UserCmdCfg("HElp SHow Announce", "ShowAnnHelp"));
			List.Add(new UserCmdCfg("HElp SHow Announce Options", "ShowAnnOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Announce Count", "ShowAnnOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Announce Filter", "ShowAnnOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Announce Mode", "ShowAnnOptionsHelp"));
			List.Add(new UserCmdCfg("HElp SHow Announce OUtput", "ShowAnnOptionsHelp"));

			List.Add(new UserCmdCfg("HElp SEt Announce Count", "SetAnnCountHelp"));
			List.Add(new UserCmdCfg("HElp SEt Announce Default", "SetAnnDefaultHelp"));
			List.Add(new UserCmdCfg("HElp SEt Announce Filter", "SetAnnFilterHelp"));
			List.Add(new UserCmdCfg("HElp SEt Announce Mode", "SetAnnModeHelp"));
			List.Add(new UserCmdCfg("HElp SEt Announce Output", "SetAnnOutputHelp"));
			List.Add(new UserCmdCfg("HElp SEt Announce Wrap", "SetAnnWrapHelp"));

			// WX repeats the Announce layout entry for entry, with Wx in place of Ann in each
			// handler name.
			List.Add(new UserCmdCfg("WX", "WxLocalUser"));
			List.Add(new UserCmdCfg("WX FUll", "WxFullUser"));
			List.Add(new UserCmdCfg("SEt WX Count", "SetWxCount"));
			List.Add(new UserCmdCfg("SEt WX Filter", "SetWxFilter"));
			List.Add(new UserCmdCfg("SEt WX Mode", "SetWxMode"));
			List.Add(new UserCmdCfg("SEt WX Output", "SetWxOutput"));
			List.Add(new UserCmdCfg("SEt WX Default", "SetWxDefault"));			
			List.Add(new UserCmdCfg("SHow WX", "ShowWx"));			
			List.Add(new UserCmdCfg("SHow WX Options", "ShowWxOptions"));			
			List.Add(new UserCmdCfg("SHow WX Count", "ShowWxOptions"));			
			List.Add(new UserCmdCfg("SHow WX Filter", "ShowWxOptions"));			
			List.Add(new UserCmdCfg("SHow WX Mode", "ShowWxOptions"));			
			List.Add(new UserCmdCfg("SHow WX OUtput", "ShowWxOptions"));			
			List.Add(new UserCmdCfg("HElp Wx", "WxHelp"));			
			List.Add(new UserCmdCfg("HElp Wx Full", "WxFullHelp"));			
			
			List.Add(new UserCmdCfg("HElp SHow WX", "ShowWxHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WX Options", "ShowWxOptionsHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WX Count", "ShowWxOptionsHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WX Filter", "ShowWxOptionsHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WX Mode", "ShowWxOptionsHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WX OUtput", "ShowWxOptionsHelp"));			

			List.Add(new UserCmdCfg("HElp SEt WX Count", "SetWxCountHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WX Default", "SetWxDefaultHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WX Filter", "SetWxFilterHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WX Mode", "SetWxModeHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WX Output", "SetWxOutputHelp"));			

			// Talk, CHat and SHow PC9x are three phrases for the one Pc9xUserMessage handler, and
			// their HElp forms likewise share Pc9xUserMessageHelp.
			List.Add(new UserCmdCfg("Talk", "Pc9xUserMessage"));
			List.Add(new UserCmdCfg("SHow PC9x", "Pc9xUserMessage"));
			List.Add(new UserCmdCfg("CHat", "Pc9xUserMessage"));
			// The chatroom setting uses Announce wording but is listed with the talk entries, and
			// its help form follows the usual handler-plus-Help naming.
			List.Add(new UserCmdCfg("SEt Announce CHatrooms", "SetAnnChatRooms"));
			List.Add(new UserCmdCfg("HElp SEt Announce CHatrooms", "SetAnnChatRoomsHelp"));
			List.Add(new UserCmdCfg("HElp Talk", "Pc9xUserMessageHelp"));
			List.Add(new UserCmdCfg("HElp CHat", "Pc9xUserMessageHelp"));
			List.Add(new UserCmdCfg("HElp SHow PC9x", "Pc9xUserMessageHelp"));
			List.Add(new UserCmdCfg("SEt Talk Output", "SetTalkOutput"));
			List.Add(new UserCmdCfg("SHow Talk OUtput", "ShowTalkOutput"));
			List.Add(new UserCmdCfg("HElp SEt Talk Output", "SetTalkOutputHelp"));
			List.Add(new UserCmdCfg("HElp SHow Talk OUtput", "SetTalkOutputHelp"));


			// The WWv group has no filter or mode settings, unlike WX; it has only Count, Output
			// and Default, each with its own help name.
			List.Add(new UserCmdCfg("SEt WWv Count", "SetWwvCount"));
			List.Add(new UserCmdCfg("SEt WWv Output", "SetWwvOutput"));
			List.Add(new UserCmdCfg("SEt WWv Default", "SetWwvDefault"));			
			List.Add(new UserCmdCfg("SHow WWv", "ShowWwv"));			
			List.Add(new UserCmdCfg("SHow WWv Options", "ShowWwvOptions"));			
			List.Add(new UserCmdCfg("SHow WWv Count", "ShowWwvOptions"));			
			List.Add(new UserCmdCfg("SHow WWv OUtput", "ShowWwvOptions"));			
			List.Add(new UserCmdCfg("HElp WWv", "WwvHelp"));
			// The bare phrase WWv maps to WwvHelp, the same name as HElp WWv, while SHow WWv is
			// the phrase that reaches ShowWwv.
			List.Add(new UserCmdCfg("WWv", "WwvHelp"));
			
			List.Add(new UserCmdCfg("HElp SHow WWv", "ShowWwvHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WWv Count", "SetWwvCountHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WWv Default", "SetWwvDefaultHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WWv Output", "SetWwvOutputHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WWv Options", "ShowWwvOptionsHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WWv Count", "ShowWwvOptionsHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WWv OUtput", "ShowWwvOptionsHelp"));			

			List.Add(new UserCmdCfg("SEt WCY Count", "SetWcyCount"));
			List.Add(new UserCmdCfg("SEt WCY Output", "SetWcyOutput"));
			List.Add(new UserCmdCfg("SEt WCY Default", "SetWcyDefault"));			
			List.Add(new UserCmdCfg("SHow WCY", "ShowWcy"));			
			List.Add(new UserCmdCfg("SHow WCY Options", "ShowWcyOptions"));			
			List.Add(new UserCmdCfg("SHow WCY Count", "ShowWcyOptions"));			
			List.Add(new UserCmdCfg("SHow WCY OUtput", "ShowWcyOptions"));			
			List.Add(new UserCmdCfg("HElp WCY", "WcyHelp"));
			List.Add(new UserCmdCfg("WCY", "WcyHelp"));
			
			List.Add(new UserCmdCfg("HElp SHow WCY", "ShowWcyHelp"));			
			// Apart from HElp SHow WCY, every WCY help phrase maps to the general WcyHelp rather
			// than to a per-setting name as in the WWv group.
			List.Add(new UserCmdCfg("HElp SEt WCY Count", "WcyHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WCY Default", "WcyHelp"));			
			List.Add(new UserCmdCfg("HElp SEt WCY Output", "WcyHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WCY Options", "WcyHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WCY Count", "WcyHelp"));			
			List.Add(new UserCmdCfg("HElp SHow WCY OUtput", "WcyHelp"));			
			

			// Each station setting pairs with a HElp form whose handler name is the setting's
			// handler plus Help. For example, SEt Station GRid maps to SetStationGrid, and its
			// help maps to SetStationGridHelp.
			List.Add(new UserCmdCfg("SEt Station EMail", "SetStationEmail"));
			List.Add(new UserCmdCfg("SEt Station GRid", "SetStationGrid"));
			List.Add(new UserCmdCfg("SEt Station HEre", "SetStationHere"));
			List.Add(new UserCmdCfg("SEt Station LAtlon", "SetStationLatLon"));
			List.Add(new UserCmdCfg("SEt Station MAcro", "SetStationMacros"));
			List.Add(new UserCmdCfg("SEt Station NAme", "SetStationName"));
			List.Add(new UserCmdCfg("SEt Station NEeds", "SetStationNeeds"));
			List.Add(new UserCmdCfg("SEt Station PHone", "SetStationPhone"));
			List.Add(new UserCmdCfg("SEt Station MelmeLio", "SetStationMelmelio"));
			List.Add(new UserCmdCfg("SHow Station", "ShowStation"));
			List.Add(new UserCmdCfg("HElp Station", "StationHelp"));
			// The bare topic word STAtion maps to StationHelp, the same name as HElp Station.
			List.Add(new UserCmdCfg("STAtion", "StationHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station EMail", "SetStationEmailHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station GRid", "SetStationGridHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station HEre", "SetStationHereHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station LAtlon", "SetStationLatLonHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station MAcro", "SetStationMacrosHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station NAme", "SetStationNameHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station NEeds", "SetStationNeedsHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station PHone", "SetStationPhoneHelp"));
			List.Add(new UserCmdCfg("HElp SEt Station MelmeLio", "SetStationMelmelioHelp"));
			List.Add(new UserCmdCfg("HElp SHow Station", "ShowStationHelp"));

			// SHow DAte and SHow TIme both map to ShowDateTime, and their two HElp forms both map
			// to ShowDateTimeHelp.
			List.Add(new UserCmdCfg("SHow DAte", "ShowDateTime"));
			List.Add(new UserCmdCfg("SHow HAm", "ShowHam"));
			List.Add(new UserCmdCfg("SHow HAMMelmelio", "ShowHamMelmelio"));
			List.Add(new UserCmdCfg("SHow Performance", "ShowPerformance"));
			List.Add(new UserCmdCfg("SHow HEading", "ShowHeading"));
			List.Add(new UserCmdCfg("SHow Qslinfo", "ShowQslInfo"));
			List.Add(new UserCmdCfg("SHow SUn", "ShowSun"));
			List.Add(new UserCmdCfg("SHow TIme", "ShowDateTime"));
			List.Add(new UserCmdCfg("SHow UPtime", "ShowUptime"));
			List.Add(new UserCmdCfg("SHow VErsion", "ShowVersion"));
			List.Add(new UserCmdCfg("HElp Operating", "OperatingHelp"));
			// OPerating, like STAtion, NETwork, WWv and WCY, is a bare topic word that maps to the
			// same help name as its HElp form.
			List.Add(new UserCmdCfg("OPerating", "OperatingHelp"));
			List.Add(new UserCmdCfg("HElp SHow DAte", "ShowDateTimeHelp"));
			List.Add(new UserCmdCfg("HElp SHow TIme", "ShowDateTimeHelp"));
			List.Add(new UserCmdCfg("HElp SHow HAm", "ShowHamHelp"));
			List.Add(new UserCmdCfg("HElp SHow HAMMelmelio", "ShowHamMelmelioHelp"));
			List.Add(new UserCmdCfg("HElp SHow SUn", "ShowSunHelp"));
			List.Add(new UserCmdCfg("HElp SHow UPtime", "ShowUptimeHelp"));
			List.Add(new UserCmdCfg("HElp SHow VErsion", "ShowVersionHelp"));
			List.Add(new UserCmdCfg("HElp SHow Performance", "ShowPerformanceHelp"));
			List.Add(new UserCmdCfg("HElp SHow HEading", "ShowHeadingHelp"));
			List.Add(new UserCmdCfg("HElp SHow Qslinfo", "ShowQslInfoHelp"));

			// Bye, QUIT and EXIT are three phrases for the one Bye handler. The help entries
			// further down match them with HElp BYE, HElp QUIT and HElp EXIT, all mapping to
			// ByeHelp.
			List.Add(new UserCmdCfg("Bye", "Bye"));
			List.Add(new UserCmdCfg("QUIT", "Bye"));
			List.Add(new UserCmdCfg("EXIT", "Bye"));
			List.Add(new UserCmdCfg("CLEAR", "Clear"));
			List.Add(new UserCmdCfg("SHow Cluster", "ShowCluster"));
			List.Add(new UserCmdCfg("SHow DXCLusters", "ShowDxClusters"));
			List.Add(new UserCmdCfg("SHow CONNects", "ShowConnects"));
			List.Add(new UserCmdCfg("SHow SKIMMer", "ShowSkimmer"));
			List.Add(new UserCmdCfg("SHow SKIMCty", "ShowSkimCty"));

			// The two skimmer SHow phrases above each get their own help name here, following the
			// handler-plus-Help rule.
			List.Add(new UserCmdCfg("HElp SHow SKIMMer", "ShowSkimmerHelp"));
			List.Add(new UserCmdCfg("HElp SHow SKIMCty", "ShowSkimCtyHelp"));

			List.Add(new UserCmdCfg("SHow NOdes", "ShowNodes"));
			List.Add(new UserCmdCfg("SHow Users", "ShowUsers"));
			List.Add(new UserCmdCfg("SHow LOg", "ShowLog"));
			List.Add(new UserCmdCfg("SHow AUX", "ShowAux"));
			// PC is the shortest phrase in the table and maps to PCxx.
			List.Add(new UserCmdCfg("PC", "PCxx"));
			List.Add(new UserCmdCfg("HElp NETwork", "NetworkHelp"));
			List.Add(new UserCmdCfg("NETwork", "NetworkHelp"));
			// HElp BYE spells the word in a different case from the Bye command entry. Like every
			// phrase, it is passed on unchanged.
			List.Add(new UserCmdCfg("HElp BYE", "ByeHelp"));
			List.Add(new UserCmdCfg("HElp QUIT", "ByeHelp"));
			List.Add(new UserCmdCfg("HElp EXIT", "ByeHelp"));
			List.Add(new UserCmdCfg("HElp CLEAR", "ClearHelp"));
			List.Add(new UserCmdCfg("HElp SHow CLuster", "ShowClusterHelp"));
			List.Add(new UserCmdCfg("HElp SHow CONNects", "ShowConnectsHelp"));
			List.Add(new UserCmdCfg("HElp SHow AUX", "ShowAuxHelp"));
			List.Add(new UserCmdCfg("HElp SHow DXCLusters", "ShowDxClustersHelp"));
			List.Add(new UserCmdCfg("HElp SHow NOdes", "ShowNodesHelp"));
			List.Add(new UserCmdCfg("HElp SHow Users", "ShowUsersHelp"));
			List.Add(new UserCmdCfg("HElp SHow LOg", "ShowLogHelp"));
		}

        #endregion Private Methods		
    }
}

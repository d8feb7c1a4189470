/*
 * Edits the requester's CW, SSB and RTTY needs lists from a mode keyword and a comma-separated
 * list of entries. A bare mode replaces the list, a leading plus appends the entries and a leading
 * minus removes them. Each list is stored with a comma at both ends so that entries can be matched
 * whole. The reply shows the list without its outer commas.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class SetStationNeeds : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				cmd.Tx.DistroType = DistroType.ToRequester;

                // At least five tokens are needed: in "SEt Station NEeds +cw r1mv,sv5" token 3 is
                // the mode keyword and the entries start at token 4.
                if (cmd.Rx.Split.Length >= 5)
                {
                    string modType = cmd.Rx.Split[3].ToUpper();
                    string modDat = cmd.Rx.GetMsgEnd(4).ToUpper();

                    modDat = UtilsString.ScrubSpaces(modDat);
                    // Every remaining space is removed, so "r1mv, sv5" ends up as "R1MV,SV5" and
                    // entries are separated by commas alone.
                    modDat = modDat.Replace(" ", string.Empty);

                    // One Publisher serves whichever case matches. The default case does not use
                    // it, because the help reached through OnError publishes on its own.
                    Publisher pubNew = new Publisher();
                    switch (modType)
                    {
                        case "CW":
                            // Replacing wraps the new entries in outer commas, e.g. "JY,VU4" is
                            // stored as ",JY,VU4,".
                            cmd.Requester.Cfg.Dx.Needs.Cw = "," + modDat + ",";
                            cmd.Tx.Msg.Add("CW needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Cw));
                            pubNew.Process(cmd);
                            break;

                        case "+CW":
                            cmd.Requester.Cfg.Dx.Needs.Cw = AddNeed(cmd.Requester.Cfg.Dx.Needs.Cw, modDat);
                            cmd.Tx.Msg.Add("CW needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Cw));
                            pubNew.Process(cmd);
                            break;

                        case "-CW":
                            cmd.Requester.Cfg.Dx.Needs.Cw = DeleteNeed(cmd.Requester.Cfg.Dx.Needs.Cw, modDat);
                            cmd.Tx.Msg.Add("CW needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Cw));
                            pubNew.Process(cmd);
                            break;

                        case "SSB":
                            cmd.Requester.Cfg.Dx.Needs.Ssb = "," + modDat + ",";
                            cmd.Tx.Msg.Add("SSB needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Ssb));
                            pubNew.Process(cmd);
                            break;

                        case "+SSB":
                            cmd.Requester.Cfg.Dx.Needs.Ssb = AddNeed(cmd.Requester.Cfg.Dx.Needs.Ssb, modDat);
                            cmd.Tx.Msg.Add("SSB needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Ssb));
                            pubNew.Process(cmd);
                            break;

                        case "-SSB":
                            cmd.Requester.Cfg.Dx.Needs.Ssb = DeleteNeed(cmd.Requester.Cfg.Dx.Needs.Ssb, modDat);
                            cmd.Tx.Msg.Add("SSB needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Ssb));
                            pubNew.Process(cmd);
                            break;

                        case "RTTY":
                            cmd.Requester.Cfg.Dx.Needs.Rtty = "," + modDat + ",";
                            cmd.Tx.Msg.Add("RTTY needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Rtty));
                            pubNew.Process(cmd);
                            break;

                        case "+RTTY":
                            cmd.Requester.Cfg.Dx.Needs.Rtty = AddNeed(cmd.Requester.Cfg.Dx.Needs.Rtty, modDat);
                            cmd.Tx.Msg.Add("RTTY needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Rtty));
                            pubNew.Process(cmd);
                            break;

                        case "-RTTY":
                            cmd.Requester.Cfg.Dx.Needs.Rtty = DeleteNeed(cmd.Requester.Cfg.Dx.Needs.Rtty, modDat);
                            cmd.Tx.Msg.Add("RTTY needs: " + UtilsString.RemoveStartAndEndCommas(cmd.Requester.Cfg.Dx.Needs.Rtty));
                            pubNew.Process(cmd);
                            break;

                        default:
                            OnError(cmd);
                            break;
                    }

                    // This runs for every keyword, including the default case where nothing
                    // changed. The return keeps the OnError call below from running a second time.
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    return;
                }

                OnError(cmd);
			}
			catch (Exception)
			{
				OnError(cmd);
			}
		}

		#endregion

		/// <summary>
		/// Strips the outer commas, then rebuilds the list with the new entries appended: ",JY,"
		/// plus "VU4,VU7" becomes ",JY,VU4,VU7,". An empty list gets just the new entries, wrapped
		/// in commas. Entries already present are not checked, so the same entry can appear twice.
		/// </summary>
		private static string AddNeed(string userNeeds, string modDat)
		{
			userNeeds = UtilsString.RemoveStartAndEndCommas(userNeeds);
			if (string.IsNullOrEmpty(userNeeds))
				return "," + modDat + ",";
			userNeeds = "," + userNeeds + "," + modDat + ",";

			return userNeeds;
		}
		/// <summary>
		/// Removes each comma-separated entry by replacing ",entry," with a single comma. This
		/// depends on the outer commas: deleting "VU4" from ",JY,VU4," gives ",JY,", while deleting
		/// "VU" leaves ",VU4," untouched. Entries not in the list change nothing.
		/// </summary>
		private static string DeleteNeed(string userNeeds, string modDat)
		{
			string[] currNeeds = modDat.Split(',');
			for (int i = 0; i < currNeeds.Length; i++)
			{
				userNeeds = userNeeds.Replace("," + currNeeds[i] + ",", ",");
			}
			return userNeeds;
		}


		private static void OnError(NodeUserCmd cmd)
		{
			cmd.Tx.Msg.Add("Error processing Set Station Needs command: " + cmd.Rx.Msg);

			SetStationNeedsHelp sndh = new SetStationNeedsHelp();
			sndh.Exec(cmd);
		}
	}
}

/*
 * Shows station settings for the requester, or for a cached user named as the third token, and
 * adds status and macros for the requester's own view. Before display, empty fields are filled in
 * memory from the country data and, for country K, from the US/VE callbook. Exceptions end in the
 * show station help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class ShowStation : IArcCmd
	{
		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				cmd.Tx.DistroType = DistroType.ToRequester;

				// Command is: SHow Station <Call>
				if (cmd.Rx.Split.Length == 2)
				{
					// The requester's own config object is passed, so callbook and country
					// defaults filled in here also change its in-memory settings.
					ShowStationInfo(cmd, cmd.Requester);
					ShowMyStationInfo(cmd);
				}
				else if (cmd.Rx.Split.Length == 3)
				{
					string call = cmd.Rx.Split[2].ToUpper();
					string normalizedTelnetUserCall;
					bool isTelnetDotUser = UtilsCallsign.TryNormalizeTelnetUserCall(call, out normalizedTelnetUserCall);
					if (isTelnetDotUser)
						call = normalizedTelnetUserCall;

					ArcConnect otherUser = new ArcConnect(cmd.Requester.Om, call);
					if (isTelnetDotUser || UtilsCallsign.IsValidCall(call))
					{
                        if (cmd.Requester.Om.Caches.User.IsUser(otherUser.Call))
                        {
							otherUser.Cfg = cmd.Requester.Om.Caches.User.GetUserCfg(otherUser);
							ShowStationInfo(cmd, otherUser);
                        }
                        else
                        {
							cmd.Tx.Msg.Add("Station information not found for: " + call);
                        }
					}
					else
					{
						cmd.Tx.Msg.Add("Station information not found for: " + call);
					}
				}

				// Both branches and any other token count reach this single publish. For other
				// counts no lines are added.
				Publisher pubNew = new Publisher();
				pubNew.Process(cmd);
			}
			catch (Exception)
			{
				OnError(cmd);
			}
		}

		#endregion

		#region Work Methods

		private static void ShowStationInfo(NodeUserCmd cmd, ArcConnect arcbase)
		{
			FillInUserDataFromCallBook(cmd.Requester.Om, arcbase);

			cmd.Tx.Msg.Add("Station information for: " + arcbase.Call);
			cmd.Tx.Msg.Add("Name: " + arcbase.Cfg.Station.Name);
			cmd.Tx.Msg.Add("MELMELIO: " + arcbase.Cfg.Station.Melmelio);
			cmd.Tx.Msg.Add("Phone: " + arcbase.Cfg.Station.Phone);
			cmd.Tx.Msg.Add("Email: " + arcbase.Cfg.Station.Email);
			// The "###.0000" format gives four decimals and no forced integer digit: 30.25 shows
			// as "30.2500" and 0.5 as ".5000".
			cmd.Tx.Msg.Add("Latitude: " + arcbase.Cfg.Station.Lat.ToString("###.0000"));
			cmd.Tx.Msg.Add("Longitude: " + arcbase.Cfg.Station.Lon.ToString("###.0000"));
			// The grid derived from latitude and longitude is shown next to the stored grid, so
			// the two can differ.
			cmd.Tx.Msg.Add("LatLon Grid: " + UtilsLatLon.LatLonToMaidenHeadGrid(arcbase.Cfg.Station.Lat, arcbase.Cfg.Station.Lon));
			cmd.Tx.Msg.Add("Grid: " + arcbase.Cfg.Station.GridSq);
			cmd.Tx.Msg.Add("CW needs: " + UtilsString.RemoveStartAndEndCommas(arcbase.Cfg.Dx.Needs.Cw));
			cmd.Tx.Msg.Add("SSB needs: " + UtilsString.RemoveStartAndEndCommas(arcbase.Cfg.Dx.Needs.Ssb));
			cmd.Tx.Msg.Add("RTTY needs: " + UtilsString.RemoveStartAndEndCommas(arcbase.Cfg.Dx.Needs.Rtty));
		}

		private static void ShowMyStationInfo(NodeUserCmd cmd)
		{
			// Any value other than "1", including null, reports Away.
			if (cmd.Requester.Here == "1")
				cmd.Tx.Msg.Add("Status: Here");
			else
				cmd.Tx.Msg.Add("Status: Away");

			for (int i = 0; i < ArcShared.ArcCfg.StationCfg.MacroCount; i++)
				cmd.Tx.Msg.Add("Macro[" + i + "]: " + cmd.Requester.Cfg.Station.Macros[i]);

		}

        /// <summary>
        /// Fills only fields that are empty or zero, so stored settings take priority, and a
        /// latitude or longitude of exactly 0 counts as unset. If no country matches, nothing
        /// changes. Exceptions are swallowed, which keeps whatever was filled before the failure.
        /// </summary>
        internal static void FillInUserDataFromCallBook(ObjectManager om, ArcConnect arcbase)
		{
			try
			{
				// Lookup country, needed for territory check
                CtyInfo ctyInfo = om.Caches.Cty.CtyInfoFromCall(arcbase.NoSsidCall);

				if (ctyInfo != null)
				{
					string country = ctyInfo.Cty;

					switch (country)
					{
						case "K" :
						{
                            // This lookup uses the callbook form of the call from UtilsCallsign,
                            // not the SSID-free call used for the country lookup.
                            CallbookData callbook = om.Caches.UsVeCallbook.Search(UtilsCallsign.GetTelnetUserCallbookCall(arcbase.Call), country);
							if (callbook != null)
							{
								if (string.IsNullOrEmpty(arcbase.Cfg.Station.Name)) arcbase.Cfg.Station.Name = callbook.FirstName;
								if (string.IsNullOrEmpty(arcbase.Cfg.Station.Melmelio)) arcbase.Cfg.Station.Melmelio = callbook.City + ", " + callbook.State;
								if (arcbase.Cfg.Station.Lat == 0) arcbase.Cfg.Station.Lat = callbook.Lat;
								if (arcbase.Cfg.Station.Lon == 0) arcbase.Cfg.Station.Lon = callbook.Lon;
								if (string.IsNullOrEmpty(arcbase.Cfg.Station.GridSq)) arcbase.Cfg.Station.GridSq = callbook.Grid;
							}
							// A position the callbook does not give comes from the country, as below.
						} goto default;

						default :
						{
							if (arcbase.Cfg.Station.Lat == 0) arcbase.Cfg.Station.Lat = ctyInfo.Latitude;
							if (arcbase.Cfg.Station.Lon == 0) arcbase.Cfg.Station.Lon = ctyInfo.Longitude;
						} break;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private static void OnError(NodeUserCmd cmd)
		{
			cmd.Tx.Msg.Add("Error processing Show Station command: " + cmd.Rx.Msg);

			ShowStationHelp sn = new ShowStationHelp();
			sn.Exec(cmd);
		}

		#endregion
	}
}

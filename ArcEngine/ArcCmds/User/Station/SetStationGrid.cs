/*
 * Stores a Maidenhead grid, given after the third token, in the requester's station settings once
 * UtilsLatLon accepts it. It then writes the updated user into the user cache and confirms. Too
 * few tokens, a rejected grid or an exception all end in an error line plus the grid help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class SetStationGrid : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
                if (cmd.Rx.Split.Length > 3)
                {
                    // Example: Set Station Grid EM10AC
                    cmd.Tx.DistroType = DistroType.ToRequester;

                    // Uppercasing before validation means "em10ac" is checked and saved as
                    // "EM10AC".
                    string grid = cmd.Rx.GetMsgEnd(3).ToUpper();

                    if (UtilsLatLon.IsValidQra(grid))
                    {
                        cmd.Requester.Cfg.Station.GridSq = grid;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("Grid set to: " + grid);

                        Publisher pubNew = new Publisher();
                        pubNew.Process(cmd);
                        return;
                    }
                }

                OnError(cmd);
			}
			catch (Exception)
			{
				OnError(cmd);
			}
		}

		#endregion

		private static void OnError(NodeUserCmd cmd)
		{
			cmd.Tx.Msg.Add("Error processing Set Station Grid command: " + cmd.Rx.Msg);

			SetStationGridHelp dx = new SetStationGridHelp();
			dx.Exec(cmd);
		}
	}
}

/*
 * Computes today's UTC sunrise and sunset through SunCalculations and replies with both as
 * hour:minute Z times. When the sun never crosses the horizon that day, it sends a single line
 * instead. An exception leads to the error path and its help text.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating
{
	public sealed class ShowGrayline : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
                Two(cmd);
				Publisher pub = new Publisher();
				pub.Process(cmd);
			}
			catch (Exception)
			{
				OnError(cmd);
			}
		}

		#endregion

		private static void Two(NodeUserCmd cmd)
		{
			DateTime dateNow = DateTime.UtcNow;
			double sunrise = 0;
			double sunset = 0;
			// Fixed arguments are passed with today's UTC date. A result of -1 or 1 is reported as
			// the sun staying below or above the horizon, and the times are then not shown.
			int result = SunCalculations.SunRiseSet(dateNow.Year, dateNow.Month, dateNow.Day, -97, 35, -(35.0 / 60.0), true, ref sunrise, ref sunset);
			if (result == -1)
			{
				cmd.Tx.Msg.Add("sun is always below the specified horizon");
				return;
			}

			if (result == 1)
			{
				cmd.Tx.Msg.Add("sun is always above the specified horizon");
				return;
			}

			// Each time is shifted by at most one 24-hour step into range, e.g. -1.25 becomes
			// 22.75.
			if (sunrise < 0)
				sunrise += 24;

			if (sunset < 0)
				sunset += 24;

			if (sunrise > 24)
				sunrise -= 24;

			if (sunset > 24)
				sunset -= 24;

			// Hours and minutes are truncated, not rounded: 22.75 gives 22 and 0.75 × 60 = 45, so
			// "22:45Z", while 12.999 gives "12:59Z".
			string riseText = ((int)sunrise).ToString("00") + ":" + Math.Abs((int)((sunrise - (int)sunrise) * 60)).ToString("00") + "Z";
			string setText = ((int)sunset).ToString("00") + ":" + Math.Abs((int)((sunset - (int)sunset) * 60)).ToString("00") + "Z";

			cmd.Tx.Msg.Add("   " + riseText + "   " + setText);
		}

		private static void OnError(NodeUserCmd cmd)
		{
			cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);

			ShowGraylineHelp sg = new ShowGraylineHelp();
			sg.Exec(cmd);
			Publisher pub = new Publisher();
			pub.Process(cmd);
		}

	}
}

/*
 * Maps a reverse beacon spot object into the shared Dx spot as a local skimmer spot and runs
 * ProcessSpot, returning whether the spot was accepted. Unlike the command classes, it logs the
 * outcome but leaves publishing to its caller.
 */
using System;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcIo.ReverseBeacon;
using ArcInterfaces.Io;
using ArcInterfaces.Spots;
using ArcShared;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;
using log4net;

namespace ArcEngine.ArcCmds.Dx
{
	public sealed class DxSpotRevBcnWeb : DxSpotBase
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public bool Process(NodeUserCmd cmd, RevBcnSpot spot)
		{
			var success = false;
			try
			{
				var sw = new PrecisionTimer();
				sw.Start();
				// A non-numeric frequency ends processing early and still returns true.
				if (!UtilsNumeric.IsDouble(spot.Freq))
					return true;

				Dx.Call = spot.Call;
				Dx.Spotter = spot.Spotter + "-#";
				Dx.Freq = Convert.ToSingle(spot.Freq, CultureInfo.InvariantCulture);
				Dx.SpotterNode = "SKIMMER";
				Dx.Comment = spot.Snr + " dB  " + spot.Wpm + " WPM  " + spot.T; //22 dB 22 WPM CQ\a
				// Utc supplies the day and month from index 6 on, with the current UTC year
				// appended, and HHmm in its first four characters; 1432 parses as 14:32.
				Date = spot.Utc.Substring(6) + " " + DateTime.UtcNow.Year;
				Time = spot.Utc.Substring(0, 4);
				Dx.Dts = Convert.ToDateTime(
					Date + " " + Time.Substring(0, 2) + ":" + Time.Substring(2),
					CultureInfo.InvariantCulture);
				Dx.Route = "RevBcn";

				cmd.Tx.MsgType = MsgType.DxLocal;
				success = ProcessSpot(cmd);
				sw.Stop();

				if (success)
				{
					_log.Info(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
				}
				else
				{
					_log.Warn(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
				}
			}
			catch (Exception e)
			{
				_log.Warn("Parsing exception - " + cmd.Rx.Msg + " - Culture - " + CultureInfo.CurrentCulture.Name + " - " + e.Message);
			}

			return success;
		}
	}
}

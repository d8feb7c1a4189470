/*
 * Parses a fixed-width DX spot line from the MIRC source into the shared Dx spot, marks it as a
 * local spot and passes it to ProcessSpot, publishing it when accepted. The date is always today's
 * UTC date; only the time comes from the line.
 */
using System;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces.Io;
using ArcInterfaces.Spots;
using ArcShared;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;
using log4net;

namespace ArcEngine.ArcCmds.Dx
{
	public sealed class DxSpotMirc : DxSpotBase, IArcCmd
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				cmd.Rx.Msg = cmd.Rx.Msg.Substring(10); // skip past dxspot

				// After the prefix the line must be exactly 66 characters: spotter and frequency
				// in columns 0-19, call in 20-31, comment in 32-61 and HHmm in 62-65. Any other
				// length is dropped without logging.
				if (cmd.Rx.Msg.Length != 66)
					return;

				var sw = new PrecisionTimer();
				sw.Start();

				if (System.Threading.Thread.CurrentThread.Name == null)
					System.Threading.Thread.CurrentThread.Name = "DxSpotMirc";

				Dx.Call = cmd.Rx.Msg.Substring(20, 12).Trim();
				Dx.Comment = cmd.Rx.Msg.Substring(32, 30).Trim();
				var spotterFreq = cmd.Rx.Msg.Substring(0, 20);

				// The first space splits spotter from frequency, so 'N0CALL-@ 14088.8' gives
				// spotter N0CALL and frequency 14088.8. With no space, spotter and frequency stay
				// unset.
				var freqIndex = cmd.Rx.Msg.IndexOf(' ');
				if (freqIndex > 0)
				{
					Dx.Spotter = spotterFreq.Substring(0, freqIndex).Trim();
					Dx.Spotter = Dx.Spotter.Replace("-@", string.Empty);
					var freq = spotterFreq.Substring(freqIndex).Trim();
					Dx.Freq = GetFreq(freq);
				}

				Dx.SpotterNode = cmd.Requester.Om.ThisNode.NoSsidCall + "-98";
				Time = cmd.Rx.Msg.Substring(62, 4);
				Date = DateTime.UtcNow.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
				// A time of 1432 becomes 'dd-MMM-yyyy 14:32' for parsing.
				Dx.Dts = Convert.ToDateTime(
					Date + " " + Time.Substring(0, 2) + ":" + Time.Substring(2),
					CultureInfo.InvariantCulture);

				Dx.Comment = CqdxComment.Normalize(cmd.Requester.Call, Dx.Comment, Time);
				Dx.Route = "MIRC";

				cmd.Tx.MsgType = MsgType.DxLocal;
				var result = ProcessSpot(cmd);
				sw.Stop();

				if (result)
				{
					_log.Info(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
					var pub = new Publisher();
					pub.Process(cmd);
				}
				else if (!Dx.IsDupe || cmd.Requester.Om.ArcServerCfg.AppLog.LogDxDupes)
				{
					_log.Warn(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
				}
			}
			catch (Exception e)
			{
				_log.Warn("Parsing exception - " + cmd.Rx.Msg + " - Culture - " + CultureInfo.CurrentCulture.Name + " - " + e.Message);
			}
		}

		/// <summary>
		/// Returns 0 for non-numeric text instead of throwing; en-US parsing means a dot is the
		/// decimal separator.
		/// </summary>
		private static float GetFreq(string freq)
		{
			return !UtilsNumeric.IsDouble(freq) ? 0.0f : Convert.ToSingle(freq, new CultureInfo("en-US"));
		}
	}
}

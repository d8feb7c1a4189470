using System;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.Dx
{
	/// <summary>
	/// An RBN spot played back as "AR97 DX de ..."; it is formatted and shown to local users
	/// through ProcessRbnPlaybackSpot, but not stored.
	/// </summary>
	public sealed class DxSpotRbnPlayback : DxSpotBase, IArcCmd
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				var success = false;

				PrecisionTimer sw = new PrecisionTimer();
				if (System.Threading.Thread.CurrentThread.Name == null)
					System.Threading.Thread.CurrentThread.Name = "DxSpotRbnPlayback";
				sw.Start();
				// Only lines with the "AR97 DX de " prefix are parsed; the prefix is dropped so the
				// telnet parser reads a plain "DX de" line.
				if (cmd.Rx.Msg.StartsWith("AR97 DX de ", StringComparison.OrdinalIgnoreCase))
				{
					cmd.Tx.MsgType = MsgType.DxLocal;
					success = ProcessPlaybackSpot(cmd, cmd.Rx.Msg.Substring(5));
				}

				sw.Stop();

				if (success)
				{
					_log.Info(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
					var pub = new Publisher();
					pub.Process(cmd);
				}
				else if (!Dx.IsDupe || cmd.Requester.Om.ArcServerCfg.AppLog.LogDxDupes)
				{
					_log.Warn(sw + cmd.Requester.Call + "->" +
							  (cmd.Tx.Msg.Count > 0 ? cmd.Tx.Msg[0] : "Rejected playback spot: " + cmd.Rx.Msg));
				}
			}
			catch (Exception e)
			{
				_log.Warn("Parsing exception - " + cmd.Rx.Msg + " - Culture - " + CultureInfo.CurrentCulture.Name + " - " + e.Message);
			}
		}

		private bool ProcessPlaybackSpot(NodeUserCmd cmd, string line)
		{
			if (!TelnetSpotParser.TryParse(
				line,
				DateTime.UtcNow,
				out var spot,
				out var parsedTime,
				out var skimmerData,
				out var normalizedSpotter))
			{
				return false;
			}

			// Replaces Dx with the parsed spot, so SetIngressMetadata and the fields below must be
			// set on the new object.
			Dx = spot;
			SetIngressMetadata(skimmerData, normalizedSpotter);
			Time = parsedTime;
			Date = spot.Dts.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
			Dx.SpotterNode = cmd.Requester.Om.ThisNode.NoSsidCall + "-99";
			Dx.Route = cmd.Requester.Call;

			return ProcessRbnPlaybackSpot(cmd);
		}
	}
}

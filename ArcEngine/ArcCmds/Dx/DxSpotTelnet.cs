/*
 * Handles a DX line entered over telnet. Lines starting with 'AR99 DX de ' are parsed by
 * TelnetSpotParser, stamped with this node and the requester as route, and run through
 * ProcessSpot. Accepted spots are published. Log lines for both outcomes are further gated by
 * RbnFeedEndpoint.CaptureSpotDetail for the client's settings.
 */
using System;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcServerConfig.Io;
using ArcInterfaces.Io;
using ArcInterfaces.Spots;
using ArcShared;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.Dx
{
	public sealed class DxSpotTelnet : DxSpotBase, IArcCmd
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				var success = false;

				PrecisionTimer sw = new PrecisionTimer();
				if (System.Threading.Thread.CurrentThread.Name == null)
					System.Threading.Thread.CurrentThread.Name = "DxSpotTelnet";
				sw.Start();
				// Any other line leaves success false, so it can only be logged as a rejection.
				if (cmd.Rx.Msg.StartsWith("AR99 DX de ", StringComparison.OrdinalIgnoreCase))
				{
					cmd.Tx.MsgType = MsgType.DxLocal;
					if (((ClientIoCfg)cmd.Requester.Io.IoCfg).Type == ClientIoType.TelnetExtComment)
						success = ProcessRevBcnSpot(cmd);
					else
						success = ProcessClusterSpot(cmd);
				}

				sw.Stop();

				var appLog = cmd.Requester.Om.ArcServerCfg.AppLog;
				var logDxDetail = RbnFeedEndpoint.CaptureSpotDetail(
					cmd.Requester.Io.IoCfg as ClientIoCfg,
					appLog,
					success);
				// Publishing does not depend on logDxDetail; only the log lines do.
				if (success)
				{
					if (logDxDetail)
						_log.Info(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
					var pub = new Publisher();
					pub.Process(cmd);
				}
				else if (logDxDetail && (!Dx.IsDupe || appLog.LogDxDupes))
				{
					// When Tx holds no message, for example after a parse failure, the raw line is
					// logged instead of indexing an empty list.
					_log.Warn(sw + cmd.Requester.Call + "->" +
							  (cmd.Tx.Msg.Count > 0 ? cmd.Tx.Msg[0] : "Rejected telnet spot: " + cmd.Rx.Msg));
				}
			}
			catch (Exception e)
			{
				_log.Warn("Parsing exception - " + cmd.Rx.Msg + " - Culture - " + CultureInfo.CurrentCulture.Name + " - " + e.Message);
			}
		}

		private bool ProcessClusterSpot(NodeUserCmd cmd)
		{
			return ProcessTelnetSpot(cmd);
		}

		private bool ProcessRevBcnSpot(NodeUserCmd cmd)
		{
			return ProcessTelnetSpot(cmd);
		}

		private bool ProcessTelnetSpot(NodeUserCmd cmd)
		{
			if (!TelnetSpotParser.TryParse(
				cmd.Rx.Msg,
				DateTime.UtcNow,
				out var spot,
				out var parsedTime,
				out var skimmerData,
				out var normalizedSpotter))
			{
				return false;
			}

			// Dx is replaced by the parsed spot before the ingress metadata and node fields are
			// applied.
			Dx = spot;
			SetIngressMetadata(skimmerData, normalizedSpotter);
			Time = parsedTime;
			// Date follows the spot's timestamp, which the parser may have moved back a day,
			// rather than today's date.
			Date = spot.Dts.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
			Dx.SpotterNode = cmd.Requester.Om.ThisNode.NoSsidCall + "-99";
			Dx.Route = cmd.Requester.Call;

			return ProcessSpot(cmd);
		}
	}
}

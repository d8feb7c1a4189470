/*
 * Handles a DX spot typed by a locally connected client. The raw message is deserialized into the
 * shared Dx spot, which is then stamped with this node, a route and the current UTC time before
 * going to ProcessSpot. Accepted spots are logged and published. Rejections are logged unless they
 * are duplicates and duplicate logging is off.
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
	public sealed class DxSpotClient : DxSpotBase, IArcCmd
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				var sw = new PrecisionTimer();
				sw.Start();

				if (System.Threading.Thread.CurrentThread.Name == null)
					System.Threading.Thread.CurrentThread.Name = "DxSpotClient";

				Dx.DeserializeClientSpot(cmd.Rx.Msg);
				Dx.SpotterNode = cmd.Requester.Om.ThisNode.Call;
				// Route is the requester call with its endpoint in square brackets after it.
				Dx.Route = cmd.Requester.Call + "[" + cmd.Requester.Io.EndPoint + "]";

				Dx.Dts = DateTime.UtcNow;
				// Time and Date come from the same UTC instant as Dts, so the three agree; Time is
				// four digits such as 1432.
				Time = Dx.Dts.ToString("HHmm", CultureInfo.InvariantCulture);
				Date = Dx.Dts.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

				cmd.Tx.MsgType = MsgType.Dx;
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
	}
}

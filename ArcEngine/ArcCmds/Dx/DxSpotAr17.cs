using System;
using System.Globalization;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.Dx
{
	/// <summary>
	/// A spot received as AR17, the PC11 layout with a "1" after the tag and the derived country,
	/// band, mode and zone fields appended; those are worked out again here.
	/// </summary>
	public sealed class DxSpotAr17 : DxSpotBase, IArcCmd
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private void ReadSpot(NodeUserCmd cmd)
		{
			// Layout: 2 frequency, 3 call, 4 date, 5 time with a trailing Z, 6 comment, 7 spotter,
			// 8 origin node; a short message throws into the caller's catch.
			var msgArray = cmd.Rx.Msg.Split('^');
			Dx.Freq = Convert.ToSingle(msgArray[2], CultureInfo.InvariantCulture);
			Dx.Call = msgArray[3];
			Date = msgArray[4].Trim();
			Time = msgArray[5].Replace("Z", string.Empty);
			Dx.Dts = DateTime.Parse(Date + " " + Time.Substring(0, 2) + ":" + Time.Substring(2), CultureInfo.InvariantCulture);
			Dx.Comment = msgArray[6];
			Dx.Spotter = msgArray[7];
			Dx.SpotterNode = msgArray[8];
			Dx.Route = cmd.Requester.Call;
		}

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				var sw = new PrecisionTimer();
				sw.Start();

				if (System.Threading.Thread.CurrentThread.Name == null)
					System.Threading.Thread.CurrentThread.Name = "DxSpotAr17";

				ReadSpot(cmd);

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
				_log.Warn("Parsing exception - " + cmd.Rx.Msg + " - Culture - " +
						CultureInfo.CurrentCulture.Name + " - " + e.Message);
			}
		}
	}
}

/*
 * Replies to a two-token show date or time command with the node's current UTC date and time. Any
 * other token count, or an exception, adds an error line and hands over to the date-time help,
 * which publishes both.
 */
using System;
using System.Globalization;
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Operating
{
	public sealed class ShowDateTime : IArcCmd
	{
		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				cmd.Tx.DistroType = DistroType.ToRequester;

				if (cmd.Rx.Split.Length == 2)
				{
                    // Invariant culture keeps the month/day/year and four-digit 24-hour form fixed
                    // whatever the host locale.
                    cmd.Tx.Msg.Add("   AR-Cluster node date-time: " + DateTime.UtcNow.ToString("MM/dd/yyyy HHmmZ", CultureInfo.InvariantCulture));
					Publisher pubNew = new Publisher();
					pubNew.Process(cmd);
				}
				else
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
			cmd.Tx.Msg.Add("Error processing Show Date Time command: " + cmd.Rx.Msg);

			ShowDateTimeHelp sn = new ShowDateTimeHelp();
			sn.Exec(cmd);
		}
	}
}

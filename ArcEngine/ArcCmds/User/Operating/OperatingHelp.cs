/*
 * Lists the operating commands for date, time, callbook and online callsign lookups, performance,
 * heading, QSL, sun times, uptime and version. Each line is appended to the transmit list, the
 * reply is addressed to the requester only, and a single Publisher call then sends it.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Operating
{
	internal sealed class OperatingHelp : IArcCmd
	{
		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Operating - Information about operating");
			cmd.Tx.Msg.Add("    SHow DAte           - Show the node date and time");
			cmd.Tx.Msg.Add("    SHow HAm            - Show US/FCC or VE callbook information");
			cmd.Tx.Msg.Add("    SHow HAMMelmelio         - Callsign lookup on www.hamqth.com");
			cmd.Tx.Msg.Add("    SHow Performance    - Show this node's current process performance");
			cmd.Tx.Msg.Add("    SHow HEading        - Show the heading and distance to a station");
			cmd.Tx.Msg.Add("    SHow Qslinfo        - QSL lookup");
			cmd.Tx.Msg.Add("    SHow SUn            - Show the sunrise and sunset for a location");
			cmd.Tx.Msg.Add("    SHow TIme           - Show the node date and time");
			cmd.Tx.Msg.Add("    SHow UPtime         - Shows the uptime for the node");
			cmd.Tx.Msg.Add("    SHow VErsion        - Shows the AR-Cluster software version");
			cmd.Tx.Msg.Add("    Type Help and command for more details.  Example: HELP SHow HAm");

			// Process is called once, after every help line is in place, so it receives the whole
			// list.
			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

/*
 * Sends the grid command's usage lines to the requester, with one example showing the
 * six-character form expected. The grid command calls it after adding an error line.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class SetStationGridHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Set Station Grid - Sets the Maidenhead Grid (Must match format below). Examples:");
			cmd.Tx.Msg.Add("    Set Station Grid EM10AC");
			cmd.Tx.Msg.Add("    See also: SHow/Station");
			cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Station
{
	/// <summary>
	/// Help text for SHow Station.
	/// </summary>
	public sealed class ShowStationHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Show Station - Display the station settings. Examples:");
			cmd.Tx.Msg.Add("    SHow Station");
			cmd.Tx.Msg.Add("    SHow/Station");
			cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Station
{
	/// <summary>
	/// Help text for SEt Station MelmeLio; the examples show that a location may contain spaces and
	/// commas.
	/// </summary>
	public sealed class SetStationMelmelioHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Set Station MelmeLio - Sets your station MELMELIO (location). Examples:");
			cmd.Tx.Msg.Add("    SEt Station MelmeLio Bee Cave, TX");
			cmd.Tx.Msg.Add("    SEt/Station/MelmeLio Kansas City, KS");
			cmd.Tx.Msg.Add("    See also: SHow/Station");
			cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

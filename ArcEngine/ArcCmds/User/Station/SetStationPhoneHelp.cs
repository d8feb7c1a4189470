/*
 * Sends the phone command's usage lines to the requester, with one example in the space form and
 * one in the slash form. It is also the phone command's error output after its error line.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class SetStationPhoneHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Set Station PHone - Sets the phone number. Examples:");
			cmd.Tx.Msg.Add("    SEt Station PHone (512)555-1212");
			cmd.Tx.Msg.Add("    SEt/Station/PHone 512-555-1212");
			cmd.Tx.Msg.Add("    See also: SHow/Station");
			cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

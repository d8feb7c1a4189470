/*
 * Sends the needs command's usage lines to the requester. The examples show replacing a list,
 * appending after +cw and removing after -cw. The needs command calls it after adding an error
 * line.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class SetStationNeedsHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Set Station Needs - Sets the needs. Examples:");
			cmd.Tx.Msg.Add("    SEt Station NEeds +cw r1mv,sv5,t33,zk1/n");
			cmd.Tx.Msg.Add("    SEt Station NEeds cw r1fj,vp8/h,jy,zs8,vu4,vu7");
			cmd.Tx.Msg.Add("    SEt/Station/NEeds -cw vu4");
			cmd.Tx.Msg.Add("    See also: SHow/Station");
			cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

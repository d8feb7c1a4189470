/*
 * Sends the show date and show time usage lines to the requester. The date-time command also calls
 * it on error, so its error line is published ahead of these lines.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Operating
{
	public sealed class ShowDateTimeHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Show Date Time - Display the date and time. Examples:");
			cmd.Tx.Msg.Add("    SHow DAte");
			cmd.Tx.Msg.Add("    SHow TIme");
			cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

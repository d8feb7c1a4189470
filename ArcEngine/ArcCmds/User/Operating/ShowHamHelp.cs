/*
 * Sends the callbook lookup usage lines to the requester. The lookup command also runs it after
 * adding its own error line, so both are published together.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Operating
{
	public sealed class ShowHamHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Show Ham - FCC and VE callbook lookup. Examples:");
			cmd.Tx.Msg.Add("    SHow HAm N0CALL");
			cmd.Tx.Msg.Add("    SHow/HAm N1CALL");
			cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

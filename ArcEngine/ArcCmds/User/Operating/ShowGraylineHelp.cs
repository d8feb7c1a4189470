/*
 * Publishes to the requester usage lines with examples of setting the default number of displayed
 * spots. The grayline command's error path runs it.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Operating
{
	public sealed class ShowGraylineHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("SEt Dx COUnt - Sets the default number of displayed spots. Examples:");
			cmd.Tx.Msg.Add("    Set Dx Count 50");
			cmd.Tx.Msg.Add("    Set/Dx/Count 25");
			cmd.Tx.Msg.Add("    SE D Cou 10");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

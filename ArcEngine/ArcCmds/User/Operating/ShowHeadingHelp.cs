/*
 * Publishes to the requester the usage lines for showing the heading to a station. Each example
 * takes one callsign after the command words.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Operating
{
	public sealed class ShowHeadingHelp : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Show Heading - Displays the heading to the station. Examples:");
			cmd.Tx.Msg.Add("    SHow HEading N1CALL");
			cmd.Tx.Msg.Add("    SHow/HEading N2CALL");
			cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");

			Publisher pubNew = new Publisher();
			pubNew.Process(cmd);
		}

		#endregion
	}
}

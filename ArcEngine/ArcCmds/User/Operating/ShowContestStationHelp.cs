namespace ArcEngine.ArcCmds.User.Operating
{
	/// <summary>
	/// Help text for SHow CONTEST, which lists the stations active in a contest. The lines are only
	/// queued; the caller publishes them together with its own reply.
	/// </summary>
	public sealed class ShowContestStationHelp : IArcCmd
	{
		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help Show Contest - Displays the stations active in a contest. Examples:");
			cmd.Tx.Msg.Add("    SHow CONTEST contestname");
			cmd.Tx.Msg.Add("    SHow/CONTEST contestname");
			cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");
		}
	}
}

/*
 * Lists example login-command settings, including several commands separated by commas on one
 * line, and publishes them to the requester. The login command's error path calls it.
 */
namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationLoginCmdsHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Station Logincmds - Sets login commands. Examples:");
            cmd.Tx.Msg.Add("    Set Stat Login sh dx, sh wwv");
            cmd.Tx.Msg.Add("    Set st login sh dx");
            cmd.Tx.Msg.Add("    See also: SHOW/Station");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

/*
 * Builds and publishes the club-affiliation usage text for the requester only. It changes no
 * setting; it just fills the outgoing message list and hands the command to the publisher.
 */
namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationClubHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Station Club - Set or clear your club affiliations. Examples:");
            cmd.Tx.Msg.Add("    SE St Club CTDXCC");
            cmd.Tx.Msg.Add("    SE St Club");
            cmd.Tx.Msg.Add("    Set/Dx/Count 25");
            cmd.Tx.Msg.Add("    See also: SHOW/Station");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

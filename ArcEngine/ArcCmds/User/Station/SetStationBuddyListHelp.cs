/*
 * Adds the buddy-list usage lines, addressed to the requester, and publishes them. The lines show
 * the bare form that clears the list and the comma-separated forms that set it.
 */
namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationBuddyListHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Station Buddylist - Sets of clears the buddylist. Examples:");
            cmd.Tx.Msg.Add("    SEt St Bud");
            cmd.Tx.Msg.Add("    SEt St Bud N0CALL, N1CALL, N2CALL, N3CALL");
            cmd.Tx.Msg.Add("    SE St B N4CALL");
            cmd.Tx.Msg.Add("    See also: SHOW/Station");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

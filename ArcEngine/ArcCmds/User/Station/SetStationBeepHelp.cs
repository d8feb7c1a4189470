/*
 * Writes the usage text for the beep setting to the requester's outgoing message list and
 * publishes it. The set command's error path calls it so the user sees these examples after the
 * error line.
 */
namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationBeepHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Station Beep - Optional beep tone (bell character) sent after spots. Examples:");
            cmd.Tx.Msg.Add("    Set STation BEep On");
            cmd.Tx.Msg.Add("    Set STation BEep Off");
            cmd.Tx.Msg.Add("    SE ST BE ON");
            cmd.Tx.Msg.Add("    See also: SHOW/Station");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

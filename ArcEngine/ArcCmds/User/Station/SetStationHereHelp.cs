/*
 * Publishes usage text for the here/away setting to the requester alone. It only fills the
 * outgoing message lines and hands the command to the publisher, so it can run on its own or after
 * an error line.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationHereHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Station Here - Sets the station here (or away). Examples:");
            cmd.Tx.Msg.Add("    SEt Station HEre on");
            cmd.Tx.Msg.Add("    SEt Station HEre off");
            cmd.Tx.Msg.Add("    See also: SHow/Station");
            cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

/*
 * Publishes the name-setting usage text to the requester only. Like the other help commands here,
 * it appends fixed lines to the outgoing message and then hands the command to the publisher.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationNameHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Station Name - Sets your name. Examples:");
            cmd.Tx.Msg.Add("    SEt Station NAme Bob");
            cmd.Tx.Msg.Add("    SEt/Station/NAme Bill");
            cmd.Tx.Msg.Add("    See also: SHow/Station");
            cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

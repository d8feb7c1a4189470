/*
 * Appends the email usage lines and a pointer to the wider station help, sends the reply only to
 * the requester, and publishes it. The email command's error path relies on this publish for its
 * reply.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationEmailHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Station Email - Set the email address. Examples:");
            cmd.Tx.Msg.Add("    SEt Station EMail user@mail.example");
            cmd.Tx.Msg.Add("    See also: SHow/Station");
            cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

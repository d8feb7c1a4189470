/*
 * Adds the macro usage lines, marks the reply for the requester and publishes it. The lines cover
 * setting a numbered macro and clearing one by giving only its number.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationMacrosHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set Station Macro - Sets the station macros (0 - 9). Examples:");
            cmd.Tx.Msg.Add("    SEt Station MAcro 1 sh dx");
            cmd.Tx.Msg.Add("    SEt/Station/MAcro 1           (clear the macro)");
            cmd.Tx.Msg.Add("    See also: SHow/Station");
            cmd.Tx.Msg.Add("    (Type HElp/Station for more options)");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

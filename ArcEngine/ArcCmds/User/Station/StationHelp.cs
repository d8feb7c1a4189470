/*
 * Lists the station commands, one line each, and publishes the list to the requester. The class is
 * internal, so only code in this assembly can use it, unlike the public help commands beside it.
 * The entries are fixed text, so a new station command needs its own line added here.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    internal sealed class StationHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Station - Station information");
            cmd.Tx.Msg.Add("    SHow Station       - Show Station information");
            cmd.Tx.Msg.Add("    SEt Station EMail  - Set your Internet email address");
            cmd.Tx.Msg.Add("    SEt Station GRid   - Set your grid");
            cmd.Tx.Msg.Add("    SEt Station HEre   - Set your here/away status");
            cmd.Tx.Msg.Add("    SEt Station LAtlon - Set your lat/lon location");
            cmd.Tx.Msg.Add("    SEt Station MAcro  - Set your custom user macros");
            cmd.Tx.Msg.Add("    SEt Station NAme   - Set your name");
            cmd.Tx.Msg.Add("    SEt Station NEeds  - Set your DX needs");
            cmd.Tx.Msg.Add("    SEt Station PHone  - Set your phone number");
            cmd.Tx.Msg.Add("    SEt Station MelmeLio    - Set your MELMELIO");
            cmd.Tx.Msg.Add("    Type Help and command for more details.  Example: HELP SEt Station MelmeLio");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}

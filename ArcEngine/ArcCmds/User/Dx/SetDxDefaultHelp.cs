/*
 * Sends the help text for SET DX DEFAULT to the requester and publishes it. This class only prints
 * text and changes no setting, so if the reset behaviour changes, the lines describing it have to
 * be edited by hand.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class SetDxDefaultHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set DX Default - Sets the DX options to default. Examples:");
            cmd.Tx.Msg.Add("    SEt Dx Default");
            cmd.Tx.Msg.Add("    SEt/Dx/Default");
            cmd.Tx.Msg.Add("    Clears the active filter, sets mode FILTER, output ON and beacon output ON.");
            cmd.Tx.Msg.Add("    Restores count/comment defaults; named saved filters are not deleted.");
            cmd.Tx.Msg.Add("    See also: SHow/Dx/Options and help at https://node-docs.example");
            cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }
} // End namespace

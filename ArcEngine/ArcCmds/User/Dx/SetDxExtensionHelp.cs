/*
 * Sends the help text for SET DX EXTENSION to the requester and publishes it. The examples show
 * that several extension names can be given in one command, separated by spaces or slashes. This
 * class reads nothing from the command and changes no setting.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class SetDxExtensionHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set DX Extension - If room, adds extra data into the comment field");
            cmd.Tx.Msg.Add("    like:  LOTW, CTY, State, Section, Grid, Name and County.  Examples:");
            cmd.Tx.Msg.Add("    SEt Dx EXTension LOTW CTY State");
            cmd.Tx.Msg.Add("    SEt/Dx/EXTension Section County");
            cmd.Tx.Msg.Add("    SEt/Dx/EXTension CqZone ItuZone");
            cmd.Tx.Msg.Add("    See also: SHOW/DX/Options");
            cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }
} // End namespace

/*
 * Sends the requester a fixed error notice and a one-line description of the QRZ lookup command,
 * then publishes it.
 */
using System.Diagnostics;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcIo.Arc4;
using HtmlAgilityPack;
using log4net;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowQrzHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Error While Processing Request.");
            cmd.Tx.Msg.Add("Check Callsign");
            cmd.Tx.Msg.Add("Shows QRZ lookup information for a callsign.");
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }
}

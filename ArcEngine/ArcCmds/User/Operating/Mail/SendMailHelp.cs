/*
 * Writes the fixed usage text for sending mail for the requester only and publishes it; SendMail's
 * OnError runs it after its error line.
 */
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class SendMailHelp : IArcCmd
    {
        #region Methods

        public void Exec(NodeUserCmd cmd)
        {
            // ToRequester limits delivery of this text to the asker.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Send <callsign> - Sends a mail message to another user. Examples:");
            cmd.Tx.Msg.Add("    Send K1ABC");
            cmd.Tx.Msg.Add("    Send (asks for the callsign)");
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        #endregion
    }
}

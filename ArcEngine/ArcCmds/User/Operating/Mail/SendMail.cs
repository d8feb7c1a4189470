/*
 * Starts the send-mail dialogue by adding a single prompt to the reply and publishing it. The
 * private and return-receipt flags, together with the token count, decide which prompt is shown.
 * An input that reaches neither prompt, or any exception, goes to OnError with SendMailHelp's
 * text.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class SendMail
    {
        #region Methods

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new SendMailHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd, bool isPvt, bool isRtnRcpt)
        {
            try
            {
                // For example, "S K1ABC" with both flags false asks for the subject. If either
                // flag is true, any input with at least one token gets the addressee prompt.
                if (!isPvt && !isRtnRcpt && cmd.Rx.Split.Length == 2)
                {
                    cmd.Tx.Msg.Add("Enter subject");
                    var p = new ArcEngine.ArcCmds.Publish.Publisher();
                    p.Process(cmd);
                }
                else if (cmd.Rx.Split.Length >= 1)
                {
                    cmd.Tx.Msg.Add("Enter callsign of addressee");
                    var p = new ArcEngine.ArcCmds.Publish.Publisher();
                    p.Process(cmd);
                }
                else
                {
                    //If this far, error
                    OnError(cmd);
                }
            }
            catch (Exception) //if bad callsign
            {
                //Return error
                OnError(cmd);
            }
        }
        #endregion
    }
}

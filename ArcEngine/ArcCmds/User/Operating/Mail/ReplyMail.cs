/*
 * Handles the reply-to-mail command by publishing whatever the reply already holds for the
 * requester. If publishing throws, OnError adds an error line echoing the received text and then
 * runs ReplyMailHelp.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class ReplyMail
    {
        #region Methods

        /// <summary>
        /// OnError adds the error line first so that it comes before the help text.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new ReplyMailHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd, bool isDelete, bool isRtnRcpt)
        {
            try
            {
                var p = new ArcEngine.ArcCmds.Publish.Publisher();
                p.Process(cmd);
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

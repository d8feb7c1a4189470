/*
 * Searches letters with Status 'All' whose Subject contains the given text and lists up to 20 of
 * them through MailHelper.ProcessDir before publishing. Fewer than three tokens, or any exception,
 * lead to OnError and its help text.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class DirectorySubject : IArcCmd
    {
        #region Methods

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new DirectorySubjectHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                if (cmd.Rx.Split.Length > 2)
                {
                    // The search text is everything from token index 2 onward, so a subject with
                    // spaces is kept whole.
                    string subj = cmd.Rx.GetMsgEnd(2);
                    // Quotes are doubled, and the text is wrapped in % on both sides, so "contest"
                    // becomes Subject like '%contest%'.
                    string sql = "Status = 'All' AND Subject like '%" + (subj ?? string.Empty).Replace("'", "''") + "%'";

                    MailHelper.ProcessDir(cmd, 20, sql);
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

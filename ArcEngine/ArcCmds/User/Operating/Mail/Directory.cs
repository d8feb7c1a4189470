/*
 * Lists the mail a requester may see through MailHelper.ProcessDir. The list covers letters with
 * Status 'User' addressed to the requester's base call, any letter with Status 'All', and any
 * letter the requester sent. One token lists up to 20 letters, and two tokens with a numeric
 * second token list that many. Other token counts, and any exception, route to OnError.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class Directory
    {
        #region Methods

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new DirectoryHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var p = new ArcEngine.ArcCmds.Publish.Publisher();
                p.Process(cmd);

                // Single quotes are doubled so the call stays inside the quoted filter literal,
                // and a null call becomes empty.
                string call = (cmd.Requester.NoSsidCall ?? string.Empty).Replace("'", "''");
                // AND binds tighter than OR, so the filter reads as (User and To = call) OR All OR
                // From = call.
                string sql = "Status = 'User' and To = '" + call + "' OR Status = 'All' OR From = '" + call + "'";

                if (cmd.Rx.Split.Length == 1)
                {
                    MailHelper.ProcessDir(cmd, 20, sql);
                    p.Process(cmd);
                }
                else if (cmd.Rx.Split.Length == 2)
                {
                    // A non-numeric second token, as in "DIR X", falls through without adding any
                    // listing.
                    if (UtilsNumeric.IsNumeric(cmd.Rx.Split[1]))
                    {
                        // Convert.ToInt16 throws for counts above 32767, such as "DIR 40000", and
                        // the catch then sends the request to OnError.
                        int x = Convert.ToInt16(cmd.Rx.Split[1]);
                        MailHelper.ProcessDir(cmd, x, sql);
                        p.Process(cmd);
                    }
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

/*
 * Lists only the letters with Status 'User' that are addressed to the requester's base call, using
 * MailHelper.ProcessDir. Two tokens list up to 20 letters, and three tokens take the count from
 * the last token. Other token counts, and any exception, go to OnError, which adds an error line
 * and then the help text.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class DirectoryOwn : IArcCmd
    {
        #region Methods

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new DirectoryOwnHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // With quotes doubled, a requester whose base call is K1ABC gets the filter
                // "Status = 'User' and To = 'K1ABC'"; sent letters and 'All' letters are not
                // included.
                string sql = "Status = 'User' and To = '" + (cmd.Requester.NoSsidCall ?? string.Empty).Replace("'", "''") + "'";
                // One Publisher is shared by both listing branches.
                var p = new ArcEngine.ArcCmds.Publish.Publisher();

                if (cmd.Rx.Split.Length == 2)
                {
                    MailHelper.ProcessDir(cmd, 20, sql);
                    p.Process(cmd);
                }
                else if (cmd.Rx.Split.Length == 3)
                {
                    // With three tokens, the count is read from Split[2], and a non-numeric value
                    // is ignored without any reply.
                    if (UtilsNumeric.IsNumeric(cmd.Rx.Split[2]))
                    {
                        // A count above 32767 makes ToInt16 throw, and the catch then routes the
                        // request to OnError.
                        int x = Convert.ToInt16(cmd.Rx.Split[2]);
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

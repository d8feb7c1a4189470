/*
 * Deletes one mail letter by number when the requester is allowed to. The command must be exactly
 * two tokens, with a numeric second token that selects the row in the Mail cache. The addressee,
 * the sender, or a requester whose base call equals this node's base call may delete. Each outcome
 * adds one line before publishing, while malformed input or any exception goes to OnError.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class DeleteMail : IArcCmd
    {
        #region Methods

        /// <summary>
        /// OnError adds the error line before running the help command, so the error comes ahead of
        /// the usage text in the reply.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new DeleteMailHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // For example, "DELETE 12" passes this check, while "DELETE", "DELETE 12 13" or
                // "DELETE X" go to OnError.
                if (cmd.Rx.Split.Length == 2 && UtilsNumeric.IsNumeric(cmd.Rx.Split[1]))
                {
                    // The numeric token is placed unquoted into the row filter, giving for example
                    // "MsgNum = 12".
                    var sql = "MsgNum = " + cmd.Rx.Split[1];

                    var dr = cmd.Requester.Om.Caches.Mail.GetDataRows(sql);
                    if (dr.Length != 0)
                    {
                        // Only the first matching row is checked and acted on.
                        var row = dr[0];
                        // These are exact, case-sensitive comparisons of base calls without SSID.
                        if ((row["To"].ToString() == cmd.Requester.NoSsidCall) ||
                            (row["From"].ToString() == cmd.Requester.NoSsidCall) ||
                            (cmd.Requester.NoSsidCall == cmd.Requester.Om.ThisNode.NoSsidCall))
                        {
                            // Even after the permission check passes, a false result from
                            // DeleteLetter produces the refusal line.
                            if (cmd.Requester.Om.Caches.Mail.DeleteLetter(cmd.Rx.Split[1]))
                            {
                                cmd.Tx.Msg.Add("Message " + cmd.Rx.Split[1] + " deleted");
                            }
                            else
                            {
                                cmd.Tx.Msg.Add("You cannot delete that message");
                            }
                        }
                        else
                        {
                            cmd.Tx.Msg.Add("You do not have permission to delete that record");
                        }
                    }
                    else
                    {
                        cmd.Tx.Msg.Add("Message not found");
                    }

                    // Publishing here covers every outcome of a well-formed request.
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

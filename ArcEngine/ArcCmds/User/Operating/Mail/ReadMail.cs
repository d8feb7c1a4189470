/*
 * Shows one letter by number. The command must be exactly two tokens with a numeric second token.
 * A letter can be read when it is addressed to ALL, is to or from the requester's base call, or
 * when the requester's base call is this node's own. The reply is a header line with number,
 * sender, date and subject, followed by the body, or else a single line for a missing letter or a
 * refusal. Malformed input or any exception goes to OnError.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class ReadMail : IArcCmd
    {
        #region Methods

        /// <summary>
        /// OnError adds the error line with the received text before ReadMailHelp's usage text.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new ReadMailHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                if (cmd.Rx.Split.Length == 2 && UtilsNumeric.IsNumeric(cmd.Rx.Split[1]))
                {
                    // The number goes into the filter unquoted, for example "MsgNum = 7".
                    var sql = "MsgNum = " + cmd.Rx.Split[1];

                    var dr = cmd.Requester.Om.Caches.Mail.GetDataRows(sql);

                    if (dr.Length != 0)
                    {
                        // Only the first matching row is used.
                        var row = dr[0];
                        // All of these comparisons are exact and case-sensitive, so only an
                        // uppercase "ALL" counts as public.
                        if ((row["To"].ToString() == "ALL") ||
                            (row["To"].ToString() == cmd.Requester.NoSsidCall) ||
                            (row["From"].ToString() == cmd.Requester.NoSsidCall) ||
                            (cmd.Requester.NoSsidCall == cmd.Requester.Om.ThisNode.NoSsidCall))
                        {
                            // If Dts cannot be parsed, the exception is thrown before any line is
                            // added, and the reply carries the error and help text instead.
                            var lstUpdTime = Convert.ToDateTime(row["Dts"].ToString());
                            cmd.Tx.Msg.Add("Msg #" + cmd.Rx.Split[1] +
                                           "  From: " + row["From"] +
                                           "  Date: " + lstUpdTime.ToString("dd-MMM HHmmZ",
                                           System.Globalization.CultureInfo.InvariantCulture) +
                                           "  Subj: " + row["Subject"]);
                            // The whole body is added as a single entry, line breaks included.
                            cmd.Tx.Msg.Add(row["Body"].ToString());

                        }
                        else
                        {
                            cmd.Tx.Msg.Add("You do not have permission to read the message");
                        }
                    }
                    else
                    {
                        cmd.Tx.Msg.Add("Message not found");
                    }

                    // Publishing here covers the letter, the refusal line and the not-found line
                    // alike.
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

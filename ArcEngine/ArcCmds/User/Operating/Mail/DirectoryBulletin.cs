/*
 * Lists letters whose Status is 'All' through MailHelper.ProcessDir, which prints a header and up
 * to the requested number of rows, or a line saying no records were found. The token count chooses
 * the limit. Any other count, and any exception, route to OnError, which adds an error line
 * followed by the help text.
 */
using System;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class DirectoryBulletin : IArcCmd
    {
        #region Methods

        /// <summary>
        /// OnError adds the error line first and then lets DirectoryBulletinHelp add its usage
        /// text.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var x = new DirectoryBulletinHelp();
            x.Exec(cmd);
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Two tokens lists 20 messages; three tokens takes the count from Split[2].
                switch (cmd.Rx.Split.Length)
                {
                    case 2:
                        // The listing added here is published by this handler.
                        MailHelper.ProcessDir(cmd, 20, "Status = 'All'");
                        new ArcEngine.ArcCmds.Publish.Publisher().Process(cmd);
                        break;
                    case 3:
                        // A non-numeric third token leaves the switch without adding any output.
                        if (UtilsNumeric.IsNumeric(cmd.Rx.Split[2]))
                        {
                            // A count above 32767 makes ToInt16 throw, which leads to OnError; a
                            // count of 0 makes ProcessDir print only its header.
                            int x = Convert.ToInt16(cmd.Rx.Split[2]);
                            MailHelper.ProcessDir(cmd, x, "Status = 'All'");
                            new ArcEngine.ArcCmds.Publish.Publisher().Process(cmd);
                        }
                        break;
                    default:
                        OnError(cmd);
                        break;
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

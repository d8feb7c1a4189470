/*
 * Formats the mail listing shared by the directory commands. It fetches the rows that match a
 * filter from the Mail cache and writes a header plus at most nmbr fixed-width lines, or a single
 * no-records line. Rows appear in the order the cache returns them.
 */
using System;
using System.Data;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public static class MailHelper
    {
        #region Methods

        public static void ProcessDir(NodeUserCmd cmd, int nmbr, string sql)
        {
            DataRow[] dr = cmd.Requester.Om.Caches.Mail.GetDataRows(sql);
            if (dr.Length != 0)
            {
                // The count is capped at the number of rows, so asking for 20 when 7 match prints
                // 7 lines, and a negative count prints only the header.
                if (nmbr > dr.Length)
                {
                    nmbr = dr.Length;
                }

                cmd.Tx.Msg.Add("  Msg   Size        To      From    Date  Time  Subject");
                for (int inc = 0; inc < nmbr; inc++)
                {
                    DataRow row = dr[inc];
                    // Dts is parsed from its string form, and a value that cannot be parsed throws
                    // to the calling command, whose catch runs OnError.
                    var lstUpdTime = Convert.ToDateTime(row["Dts"].ToString());

                    // Message number, size, To and From are right-aligned in widths of 5, 7, 10
                    // and 10. The date uses the invariant culture with day, abbreviated month,
                    // 24-hour time and a literal Z.
                    cmd.Tx.Msg.Add(row["MsgNum"].ToString().PadLeft(5) +
                                   row["Size"].ToString().PadLeft(7) +
                                   row["To"].ToString().PadLeft(10) +
                                   row["From"].ToString().PadLeft(10) + "  " +
                                   lstUpdTime.ToString("dd-MMM HHmmZ",
                                                       System.Globalization.CultureInfo.InvariantCulture) + "  " +
                                   row["Subject"]);
                }
            }
            else
            {
                cmd.Tx.Msg.Add("no mail records found");
            }
        }
        #endregion
    }
}

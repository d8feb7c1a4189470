/*
 * Holds the state of user mail composition, keyed by the sender's base call. AddUserLetter opens a
 * Letter, with or without an addressee. ProcessUserInput then consumes each later input line,
 * taking it first as the addressee while To is empty, then as the subject, then as body lines. An
 * /EX prefix or a Ctrl-Z commits the letter to the Mail cache, and a /CA prefix discards it. Both
 * endings remove the entry, so the user can start a new letter.
 */
using System.Collections;
using ArcEngine;
using ArcEngine.ArcObjs;
using ArcEngine.ArcCmds;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class MailManager
    {
        #region Methods

        private Hashtable _inBoundNodeMail;
        private Hashtable _outBoundNodeMail;
        /// <summary>
        /// Maps a sender's base call to the Letter that sender is composing.
        /// </summary>
        private readonly Hashtable _inBoundUserMail;

        public MailManager()
        {
            _inBoundNodeMail = new Hashtable();
            _outBoundNodeMail = new Hashtable();
            _inBoundUserMail = new Hashtable();
        }

        public void ProcessUserInput(NodeUserCmd cmd)
        {
            // Input from callers with no open letter is ignored here.
            if (_inBoundUserMail.Contains(cmd.Requester.NoSsidCall))
            {
                var ml = (Letter) _inBoundUserMail[cmd.Requester.NoSsidCall];
                // Whichever field is still empty decides the step, so a letter opened with an
                // addressee goes straight to the subject.
                if (ml.To.Length == 0)
                {
                    //Record target callsign
                    ml.To = cmd.Rx.Msg.ToUpper();

                    cmd.Requester.Send("Enter subject\r\n");
                }
                else if (ml.Subject.Length == 0)
                {
                    //Record subj
                    ml.Subject = cmd.Rx.Msg;

                    cmd.Requester.Send("Enter body of message, ctrl-z or /EXit to end, /CAncel to quit\r\n");
                }
                else
                {
                    //Record body lines
                    string msg = cmd.Rx.Msg;
                    // The match is a case-insensitive prefix, so "/exit" and "/EX" both end the
                    // letter, and so does a Ctrl-Z anywhere in the line. That ending line is not
                    // added to the body.
                    if (msg.ToLower().StartsWith("/ex") || msg.IndexOf('\u001a') >= 0)
                    {
                        //Commit msg to db
                        cmd.Requester.Om.Caches.Mail.AddLetter(ml);
                        _inBoundUserMail.Remove(cmd.Requester.NoSsidCall);

                        cmd.Requester.Send("Message sent\r\n");
                    }
                    else if (msg.ToLower().StartsWith("/ca"))
                    {
                        _inBoundUserMail.Remove(cmd.Requester.NoSsidCall);
                        cmd.Requester.Send("Message canceled\r\n");
                    }
                    else
                    {
                        // Each body line is stored with a trailing CRLF.
                        ml.Body = ml.Body + cmd.Rx.Msg + "\r\n";
                    }
                }
            }
        }

        internal void AddUserLetter(ArcConnect sender, bool isPvt, bool isRtnRcpt)
        {
            var ml = new Letter {From = sender.NoSsidCall, PvtFlag = isPvt, RtnRcptFlag = isRtnRcpt};
            // Hashtable.Add throws if this sender already has a letter open.
            _inBoundUserMail.Add(sender.NoSsidCall, ml);
        }

        internal void AddUserLetter(ArcConnect sender, bool isPvt, bool isRtnRcpt, string to)
        {
            // The addressee is uppercased here as well, and a null to throws.
            var ml = new Letter {To = to.ToUpper(), From = sender.NoSsidCall, PvtFlag = isPvt, RtnRcptFlag = isRtnRcpt};
            _inBoundUserMail.Add(sender.NoSsidCall, ml);
        }
        #endregion
    }
}

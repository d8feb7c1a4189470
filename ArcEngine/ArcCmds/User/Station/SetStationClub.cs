/*
 * Sets or clears the requester's station club text, replying only to the requester. Exec picks the
 * path from the word count. Each success path writes the Club field, saves the requester through
 * the user cache's UpSert, adds a confirmation line and publishes. Fewer than three words, or any
 * exception, goes to OnError, which echoes the raw line, runs the club help and publishes.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    /// <summary>
    /// Three words is the clear form. Any longer line takes everything after the third word as the
    /// club text, without validation.
    /// </summary>
    public sealed class SetStationClub : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station Club command: " + cmd.Rx.Msg);
            SetStationClubHelp showHelp = new SetStationClubHelp();
            showHelp.Exec(cmd);
            // Exec's publisher is declared inside its try block and is out of scope in the catch,
            // so OnError creates its own.
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                Publish.Publisher output = new Publish.Publisher();
                if (cmd.Rx.Split.Length == 3)
                {
                    cmd.Requester.Cfg.Station.Club = string.Empty;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("Club list cleared.");

                    output.Process(cmd);
                }
                else if (cmd.Rx.Split.Length > 3)
                {
                    cmd.Tx.DistroType = DistroType.ToRequester;
                    // The text is stored in the case it was typed; nothing upper-cases it.
                    string club = cmd.Rx.GetMsgEnd(3);
                    cmd.Requester.Cfg.Station.Club = club;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("Club set to: " + club);

                    output.Process(cmd);
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch (Exception)
            {
                OnError(cmd);
            }
        }

    }
}

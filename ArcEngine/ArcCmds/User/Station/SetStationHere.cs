/*
 * Turns the requester's presence flag on or off from the fourth word of the line. A match saves
 * the requester through the user cache's UpSert and publishes a status line to the requester. Any
 * other word, any other word count, or any exception goes to OnError, which echoes the raw line
 * and runs the help without publishing here.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    /// <summary>
    /// Sets the requester's Here flag to "1" for ON or "0" for OFF, then persists the record.
    /// </summary>
    public sealed class SetStationHere : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station Here command: " + cmd.Rx.Msg);
            SetStationHereHelp showHelp = new SetStationHereHelp();
            showHelp.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Needs exactly four words. Anything else shows the help.
                if (cmd.Rx.Split.Length == 4)
                {
                    // On the wrong-count path this line is skipped, so the help runs without
                    // DistroType being set by this command.
                    cmd.Tx.DistroType = DistroType.ToRequester;
                    Publish.Publisher output = new Publish.Publisher();
                    // Both sides are upper-cased, so "on", "On" and "ON" all match the here
                    // branch.
                    string here = cmd.Rx.Split[3].ToUpper();
                    if (here == "on".ToUpper())
                    {
                        // The flag is stored as the text "1" or "0", not as a bool.
                        cmd.Requester.Here = "1";
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("Status set to here");
                        output.Process(cmd);
                    }
                    else if (here == "off".ToUpper())
                    {
                        cmd.Requester.Here = "0";
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("Status set to away");
                        output.Process(cmd);
                    }
                    else
                    {
                        // Any other fourth word, such as "yes", leaves the flag unchanged and
                        // shows the help.
                        OnError(cmd);
                    }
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

/*
 * Handles the command that turns the requester's spot beep on or off. With exactly four tokens it
 * reads the fourth, matches ON or OFF without regard to case, stores the flag in the requester's
 * station config, upserts the user into the user cache and publishes a confirmation to the
 * requester. Any other token count or value, and any exception, goes to OnError, which adds an
 * error line echoing the raw message and runs the help command.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationBeep : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station Beep command: " + cmd.Rx.Msg);
            SetStationBeepHelp showHelp = new SetStationBeepHelp();
            showHelp.Exec(cmd);
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Four tokens is the only accepted length, so a bare command with no value, or one
                // with extra words, ends in OnError.
                if (cmd.Rx.Split.Length == 4)
                {
                    cmd.Tx.DistroType = DistroType.ToRequester;
                    string beepState = cmd.Rx.Split[3].ToUpper();
                    if (beepState == "on".ToUpper())
                    {
                        cmd.Requester.Cfg.Station.Beep = true;
                        // Upserting after the Cfg change keeps the cached user record in step with
                        // the new flag before the confirmation goes out.
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("Beep enabled");
                        Publish.Publisher output = new Publish.Publisher();
                        output.Process(cmd);
                    }
                    else if (beepState == "off".ToUpper())
                    {
                        cmd.Requester.Cfg.Station.Beep = false;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("Beep disabled");
                        Publish.Publisher output = new Publish.Publisher();
                        output.Process(cmd);
                    }
                    else
                    {
                        OnError(cmd);
                    }
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch
            {
                OnError(cmd);
            }
        }
    }
}

/*
 * Handles the login-commands setting. Three tokens, or more than three, both upsert the requester
 * into the user cache and publish whatever reply lines are already queued. Fewer tokens, or an
 * exception, go to OnError, which adds an error line and runs the help command.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationLoginCmds : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station LoginCmds command: " + cmd.Rx.Msg);
            SetStationLoginCmdsHelp showHelp = new SetStationLoginCmdsHelp();
            showHelp.Exec(cmd);
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // The reply target is set before branching, so the success branches publish only
                // to the requester.
                cmd.Tx.DistroType = DistroType.ToRequester;
                Publish.Publisher output = new Publish.Publisher();
                if (cmd.Rx.Split.Length == 3)
                {
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    output.Process(cmd);
                }
                else if (cmd.Rx.Split.Length > 3)
                {
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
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

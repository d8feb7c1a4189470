/*
 * Stores the requester's email address. With more than three tokens it lower-cases everything from
 * the fourth token on and checks it with the shared email validator. If the check passes, it saves
 * the address in the station config, upserts the cached user and publishes a confirmation. A
 * failed check adds an "Invalid email address." line before OnError, whose help command publishes
 * the reply.
 */
using System;

namespace ArcEngine.ArcCmds.User.Station
{
    public sealed class SetStationEmail : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station Email command: " + cmd.Rx.Msg);
            SetStationEmailHelp showHelp = new SetStationEmailHelp();
            showHelp.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                if (cmd.Rx.Split.Length > 3)
                {
                    // Lower-casing before validation means the stored and echoed address is always
                    // lower case.
                    string email = cmd.Rx.GetMsgEnd(3).ToLower();
                    if (ArcShared.ArcUtils.UtilsString.IsValidEmail(email))
                    {
                        cmd.Requester.Cfg.Station.Email = email;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                        cmd.Tx.Msg.Add("Email address set to: " + email);
                        Publish.Publisher output = new Publish.Publisher();
                        output.Process(cmd);
                    }
                    else
                    {
                        cmd.Tx.Msg.Add("Invalid email address.");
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

/*
 * Sets how many DX spots a user sees by default, capped at the server's MaxNmbrDxSpots. Exec
 * expects four words, checks that the last one is numeric, clamps it, stores it in the user's DX
 * config and writes the user back to the user cache before publishing a confirmation. Bad input or
 * any exception goes through OnError, which echoes the typed text and then the help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class SetDxCountHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set DX Count - Set number of displayed DX spots. Examples:");
            cmd.Tx.Msg.Add("    SEt Dx COUnt 20");
            cmd.Tx.Msg.Add("    SEt/Dx/COUnt10");
            cmd.Tx.Msg.Add("    See also: SHow/Dx/Options and help at https://node-docs.example");
            cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }

    public sealed class SetDxCount : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var help = new SetDxCountHelp();
            help.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try 
            {
                // Four words, as in SET DX COUNT 20, so the count is always the fourth word.
                if (cmd.Rx.Split.Length == 4)
               {
                    // Routing is only set on this branch. The error paths rely on SetDxCountHelp
                    // setting the same routing itself.
                    cmd.Tx.DistroType = DistroType.ToRequester;

                    if (UtilsNumeric.IsNumeric(cmd.Rx.Split[3]))
                    {
                        // A numeric string outside the int range makes Convert.ToInt32 throw, and
                        // the catch turns that into the error reply.
                        int count = Convert.ToInt32(cmd.Rx.Split[3]);

                        // Only an upper bound is applied. With a limit of 100, COUNT 250 stores
                        // 100 and reports the limit, while COUNT 20 stores 20.
                        if (count > cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrDxSpots)
                        {
                            cmd.Requester.Cfg.Dx.NmbrSpots = cmd.Requester.Om.ArcServerCfg.SpotProcessing.MaxNmbrDxSpots;
                            cmd.Tx.Msg.Add("DX count set to the max limit of " + cmd.Requester.Cfg.Dx.NmbrSpots.ToString());
                        }
                        else
                        {
                            cmd.Requester.Cfg.Dx.NmbrSpots = count;
                            cmd.Tx.Msg.Add("DX count set to " + cmd.Requester.Cfg.Dx.NmbrSpots.ToString());
                        }

                        // The write runs after the value is set, so the cache receives the new
                        // count.
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);

                        var pub = new Publisher();
                        pub.Process(cmd);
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
            catch (Exception)
            {
                OnError(cmd);
            }
        } // End Exec
    } // End class
} // End namespace

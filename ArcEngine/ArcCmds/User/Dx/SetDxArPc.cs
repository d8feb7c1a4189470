/*
 * Handles SET DX_ARPC ON, which switches the requester's DX output to AR17 and replies with a
 * notice for older clients about using manual filter commands. Exec checks the word count, matches
 * ON without regard to case, changes the setting and publishes the reply. A wrong word count or
 * any exception goes through OnError, which adds an error line and then runs SetDxArPcHelp, whose
 * Exec publishes the error together with the help text.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class SetDxArPcHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Set DX_ARPC - Legacy client compatibility negotiation.");
            cmd.Tx.Msg.Add("    SET DX_ARPC ON selects AR17 output for older compatible clients.");
            cmd.Tx.Msg.Add("    Normal telnet users should use SET DX OUTPUT ON, AR17 or XML.");
            cmd.Tx.Msg.Add("    (Type HELP SET DX OUTPUT for the supported output choices.)");
            new Publisher().Process(cmd);
        }
    }

       public sealed class SetDxArPc : IArcCmd
    {
        /// <summary>
        /// Shared error path. The error line is added first so it appears above the help lines that
        /// the help class appends and publishes.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
               cmd.Tx.Msg.Add("Error processing SET/DX_ARPC ON command: " + cmd.Rx.Msg);
               var help = new SetDxArPcHelp();
               help.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
               {
                cmd.Tx.DistroType = DistroType.ToRequester;
                var pub = new Publisher();

                   // Needs exactly three words (SET, DX_ARPC, ON). The third is compared as upper
                   // case, so on, On and ON all match.
                   if (cmd.Rx.Split.Length == 3)
                   {
                              // Ready to process SET/DX_ARPC
                              if (cmd.Rx.Split[2].ToUpper() == "ON")
                              {
                                 // Only the output type is changed. Count, filter and the other DX
                                 // options are left as they were.
                                 cmd.Requester.Cfg.Dx.Output = OutputType.AR17;

                                 cmd.Tx.Msg.Add("DX ArPc enabled");

                                 // The remaining lines are fixed text for legacy clients. They are
                                 // sent unchanged whatever the user's settings are.
                                 cmd.Tx.Msg.Add("Connected to AR-Cluster version 6");
                                 cmd.Tx.Msg.Add("Your current program does not support the expanded features of ARC version 6");
                                 cmd.Tx.Msg.Add("However you can use many of the features with manual commands");
                                 cmd.Tx.Msg.Add("The filter to limit spots to North America is:");
                                 cmd.Tx.Msg.Add("set/dx/filter SpotterCont=na");
                                 cmd.Tx.Msg.Add("AR-Cluster documentation information: https://node-docs.example");
                                 cmd.Tx.Msg.Add("The new client app demo: http://www.youtube.com/watch?v=7tq5j20kXuo ");
                                 cmd.Tx.Msg.Add("Client information: https://node-docs.example");
                                 pub.Process(cmd);
                              }
                   }
                   else
                   {
                              OnError(cmd);
                   }
               }
               catch (Exception )
               {
                    // Any failure inside the try, for example a null Split, Requester or Cfg, ends
                    // in the same error reply as a bad word count.
                    OnError(cmd);
               }
        } // End Exec
    } // End class
} // End namespace

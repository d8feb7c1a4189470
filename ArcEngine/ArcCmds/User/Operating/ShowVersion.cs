using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowVersionHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show Version - Displays the software version. Examples:");
            cmd.Tx.Msg.Add("    SHow VErsion");
            cmd.Tx.Msg.Add("    SHow/VErsion");
            cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");
            var pc = new Publisher();
            // Publishing here also sends any error line that OnError added before calling this
            // method.
            pc.Process(cmd);
        }
    }

    public sealed class ShowVersion : IArcCmd
    {
        /// <summary>
        /// Runs the help command, so the requester sees the rejected input followed by usage
        /// examples.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show Version command: " + cmd.Rx.Msg);
            var help = new ShowVersionHelp();
            help.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                // Only exactly two tokens pass, as in "SHow VErsion". Any trailing argument gets
                // the error line and the help text instead.
                if (cmd.Rx.Split.Length == 2)
                {
                    cmd.Tx.Msg.Add("AR-Cluster version: " + UtilsVersion.ShortVersion);
                    cmd.Tx.Msg.Add(UtilsCopyright.Copyright);
                    var publish = new Publisher();
                    publish.Process(cmd);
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

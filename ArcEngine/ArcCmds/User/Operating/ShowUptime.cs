/*
 * Reports how long the node has been running, formatted from a TimeSpan. Only the bare two-token
 * command is accepted; anything else gets the error line and help text.
 */
using System;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowUptimeHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show Uptime - Displays the uptime for the node. Examples:");
            cmd.Tx.Msg.Add("    SHow UPtime");
            cmd.Tx.Msg.Add("    SHow/UPtime");
            cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");
            var pc = new Publisher();
            pc.Process(cmd);
        }
    }

    public sealed class ShowUptime : IArcCmd
    {
        private const string UptimeIntro = "AR-Cluster node uptime: ";

        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show Uptime command: " + cmd.Rx.Msg);
            var help = new ShowUptimeHelp();
            help.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            if (cmd.Rx.Split.Length == 2)
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                cmd.Tx.Msg.Add(GetUptime(cmd));
                var publish = new Publisher();
                publish.Process(cmd);
            }
            else
            {
                OnError(cmd);
            }
        }

        private static string GetUptime(NodeUserCmd cmd)
        {
            TimeSpan ts = cmd.Requester.Om.Timers.GetUptime;
            string elapsedTime = ts.ToString();
            // TimeSpan.ToString gives [d.]hh:mm:ss, with a seven-digit fraction when there is one.
            // Cutting the last 8 characters drops ".fffffff", so "1.02:03:04.5000000" becomes
            // "1.02:03:04".
            elapsedTime = elapsedTime.Substring(0, elapsedTime.Length - 8);
            // Under a day there is no day part, leaving exactly 8 characters, so "02:03:04" gets a
            // zero-day prefix and prints as "0.02:03:04".
            if (elapsedTime.Length == 8)
            {
                elapsedTime = "0." + elapsedTime;
            }
            return "   " + UptimeIntro + elapsedTime;
        }
    }
}

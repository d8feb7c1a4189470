/*
 * Answers PC51 pings addressed to this node. TryBuildResponse checks the line strictly and builds
 * the reply. Exec queues the reply and publishes it back to the node. A line that fails any check
 * is dropped without a reply or a log entry.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class PingPc51 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The cmd ping is placed in the cmd.Rx.Msg and this method places a pong reply in the cmd.Tx.Msg
        /// </summary>
        /// <param name="cmd">The cmd obj to be processed</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                PrecisionTimer pt = new PrecisionTimer();
                pt.Start();

                // The distribution is set before validation. If validation fails, nothing is
                // queued and Publisher is never called.
                cmd.Tx.DistroType = DistroType.ToNode;

                if (TryBuildResponse(cmd.Rx.Msg, cmd.Requester.Om.ThisNode.Call, out string response))
                {
                    cmd.Tx.Msg.Add(response);
                    pt.Stop();
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);

                    Publisher publish = new Publisher();
                    publish.Process(cmd);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Parsing exception - " + cmd.Rx.Msg + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Example: "PC51^LOCAL^PEER^1^" splits into 5 fields, the last one empty. values[1] must
        /// equal localCall ignoring case, values[2] must be non-empty, and values[3] must be
        /// exactly "1". The reply is "PC51^PEER^LOCAL^0^". A line without the trailing '^' has 4
        /// fields and is rejected.
        /// </summary>
        internal static bool TryBuildResponse(string wire, string localCall, out string response)
        {
            response = null;
            if (string.IsNullOrEmpty(wire) || string.IsNullOrEmpty(localCall)) { return false; }
            string[] values = wire.Split(new[] { '^' });
            if (values.Length != 5 || values[0] != "PC51" || values[4].Length != 0
                || values[2].Length == 0 || values[3] != "1"
                || !string.Equals(values[1], localCall, StringComparison.OrdinalIgnoreCase))
            { return false; }
            response = "PC51^" + values[2] + "^" + localCall + "^0^";
            return true;
        }
    }
}

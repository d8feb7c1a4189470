/*
 * Handles an incoming PC21 line, which names a node to drop. It follows the same timing,
 * ApplyPcxxTopology and relay path as the other PCxx handlers. ProcessPc21 records the
 * announcement and rejects an exact repeat of the previous PC21, compared with the hop removed. It
 * then detaches the named node from its parent if this side knows it. Duplicates are logged only
 * when PCxx traffic logging is on.
 */
using ArcEngine.ArcObjs;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class DeleteNodePc21 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the last PC21 with its hop removed. It is static, so one value is shared by all
        /// connections, and only the immediately preceding line is compared.
        /// </summary>
        private static string _lastPc21 = string.Empty;

        /// <summary>
        /// The PC21 cmd input is placed in the cmd.Rx.Msg and this method parses it out.
        /// If the node exists in this object's list of nodes, the node is removed.
        /// If the node doesn't already exist, it ignores the command.
        /// </summary>
        /// <param name="cmd">The cmd obj to be processed.</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                PrecisionTimer pt = new PrecisionTimer();
                pt.Start();

                bool shouldRelay = cmd.Requester.ApplyPcxxTopology(
                    cmd.PcxxSessionVersion, () => ProcessPc21(cmd));

                pt.Stop();
                if (shouldRelay)
                {
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Rx.Msg);
                    cmd.Tx.Pcxx = cmd.Rx.Msg;
                    cmd.Tx.DistroType = DistroType.ToPcxxNodes;
                    Publish.Publisher publish = new Publish.Publisher();
                    publish.Process(cmd);
                }
                else if (cmd.Requester.Om.ArcServerCfg.AppLog.LogPcxxTraffic
                    || !cmd.Rx.Msg.StartsWith("Rejected [dupe] - ", StringComparison.Ordinal))
                {
                    _log.Warn(pt + cmd.Requester.Call + "->" + cmd.Rx.Msg);
                }
            }
            catch (Exception ex)
            {
                _log.Warn(cmd.Requester.Call + "->" + cmd.Rx.Msg + " - " + ex.Message);
            }
        }

        private static bool ProcessPc21(NodeUserCmd cmd)
        {
            // The line is read before IsPc21Loop can prefix Rx.Msg, so parsing always sees the
            // original text.
            string msg = cmd.Rx.Msg;
            bool justRememberedPc21 = cmd.Requester.RememberPcxxAnnouncement(
                "PC21", UtilsString.StripHop(msg));
            bool isLoop = IsPc21Loop(cmd);
            // A looped line is applied only when RememberPcxxAnnouncement returns true, and it is
            // never relayed.
            if (isLoop && !justRememberedPc21) return false;

            string[] values = msg.Split(new[] { '^' });
            // For "PC21^NODE^H99^", values[1] is NODE. A line with no '^' throws here; Exec
            // catches the exception and logs it as a warning.
            string deleteNodeCall = values[1];

            ArcConnect node = cmd.Requester.GetPcxxNodeByCall(deleteNodeCall);
            if (node != null)
            {
                // The node is removed through its parent by Id. The users attached beneath that
                // node object leave the tree with it.
                node.Parent.RemoveConnect(node.Id);
            }

            return !isLoop;
        }

        private static bool IsPc21Loop(NodeUserCmd cmd)
        {
            // A repeat rewrites Rx.Msg with the "Rejected [dupe] - " prefix that Exec tests, and
            // sets the distribution to ToNil. A new line becomes the stored last one.
            string nohopmsg = UtilsString.StripHop(cmd.Rx.Msg);
            if (nohopmsg == _lastPc21)
            {
                cmd.Rx.Msg = "Rejected [dupe] - " + cmd.Rx.Msg;
                cmd.Tx.DistroType = DistroType.ToNil;
                return true;
            }

            _lastPc21 = nohopmsg;
            return false;
        }
    }
}

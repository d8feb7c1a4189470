/*
 * Handles an incoming PC17 line, which names a user leaving a remote node. It uses the same
 * timing, ApplyPcxxTopology and relay path as the PC16 and PC21 handlers. ProcessPc17 records the
 * announcement and rejects an exact repeat of the previous PC17 with its hop removed. It then
 * removes the user from the named node's list when that node is known. Duplicates are logged only
 * when PCxx traffic logging is on.
 */
using ArcEngine.ArcObjs;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class DeleteUserPc17 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the last PC17 with its hop removed. It is static, so it is shared across
        /// connections, and it catches only back-to-back repeats.
        /// </summary>
        private static string _lastPc17 = string.Empty;

        /// <summary>
        /// The PC17 cmd obj is placed in the cmd.Rx.Msg and this method parses it out.
        /// If the user exists in this object's list of users, the user is removed.
        /// If the user doesn't already exist, it ignores the command.
        /// </summary>
        /// <param name="cmd">The cmd obj to be processed.</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                PrecisionTimer pt = new PrecisionTimer();
                pt.Start();

                bool shouldRelay = cmd.Requester.ApplyPcxxTopology(
                    cmd.PcxxSessionVersion, () => ProcessPc17(cmd));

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

        private static bool ProcessPc17(NodeUserCmd cmd)
        {
            // The line is captured before IsPc17Loop can prefix Rx.Msg, so the fields come from
            // the original text.
            string msg = cmd.Rx.Msg;
            bool justRememberedPc17 = cmd.Requester.RememberPcxxAnnouncement(
                "PC17", UtilsString.StripHop(msg));
            bool isLoop = IsPc17Loop(cmd);
            // A looped line is applied only when RememberPcxxAnnouncement returns true, and it is
            // never relayed.
            if (isLoop && !justRememberedPc17) return false;

            string[] values = msg.Split(new[] { '^' });
            // For "PC17^USER^NODE^H99^", values[1] is USER and values[2] is NODE. Fewer than three
            // fields throws, and Exec catches and logs the exception.
            string deleteUserCall = values[1];
            string deleteUserNodeCall = values[2];

            // If the node is unknown, nothing is removed, but the line can still be relayed.
            ArcConnect node = cmd.Requester.GetPcxxNodeByCall(deleteUserNodeCall);
            if (node != null)
            {
                node.RemovePcxxUserConnect(deleteUserCall);
            }

            return !isLoop;
        }

        private static bool IsPc17Loop(NodeUserCmd cmd)
        {
            // A repeat gets the "Rejected [dupe] - " prefix and ToNil distribution. Otherwise the
            // line becomes the stored last one.
            string nohopmsg = UtilsString.StripHop(cmd.Rx.Msg);
            if (nohopmsg == _lastPc17)
            {
                cmd.Rx.Msg = "Rejected [dupe] - " + cmd.Rx.Msg;
                cmd.Tx.DistroType = DistroType.ToNil;
                return true;
            }

            _lastPc17 = nohopmsg;
            return false;
        }
    }
}

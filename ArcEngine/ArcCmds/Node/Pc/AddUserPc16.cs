/*
 * Handles an incoming PC16 line, which lists users on a remote node. Exec times the work and runs
 * ProcessPc16 through the requester's ApplyPcxxTopology. It relays the original line to the other
 * PCxx nodes only when that call returns true. ProcessPc16 records the announcement and checks the
 * line against the last PC16 seen, with its hop removed. It then finds or creates the named node
 * and refreshes each listed user under it. Lines rejected as duplicates are logged only when PCxx
 * traffic logging is on; other lines that are not relayed are always logged.
 */
using ArcEngine.ArcCmds.Node.Pc;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class AddUserPc16 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the previous PC16 line with its hop removed. Being static, it is shared by every
        /// connection. Only the immediately preceding PC16 is compared, so a repeat that arrives
        /// after any other PC16 is not caught.
        /// </summary>
        private static string _lastPc16 = string.Empty;

        /// <summary>
        /// The PC16 cmd obj is placed in the cmd.Rx.Msg and this method parses it out.
        /// If the user doesn't already exist in this node's list of users, the user is added.
        /// </summary>
        /// <param name="cmd">The cmd obj to be processed.</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // The bool returned here decides whether the line is relayed; ProcessPc16 runs as
                // the callback.
                bool shouldRelay = cmd.Requester.ApplyPcxxTopology(
                    cmd.PcxxSessionVersion, () => ProcessPc16(cmd));

                pt.Stop();
                if (shouldRelay)
                {
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Rx.Msg);
                    cmd.Tx.Pcxx = cmd.Rx.Msg;
                    cmd.Tx.DistroType = DistroType.ToPcxxNodes;
                    var publish = new Publish.Publisher();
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

        private static bool ProcessPc16(NodeUserCmd cmd)
        {
            // The line is captured before IsPc16Loop can prefix cmd.Rx.Msg, so the split below
            // always parses the unmodified text.
            string msg = cmd.Rx.Msg;

            bool justRememberedPc16 = cmd.Requester.RememberPcxxAnnouncement(
                "PC16", UtilsString.StripHop(msg));
            // A looped line is still applied when RememberPcxxAnnouncement returns true, but it is
            // never relayed, because the method returns !isLoop.
            bool isLoop = IsPc16Loop(cmd);
            if (isLoop && !justRememberedPc16) return false;

            // Example: "PC16^NODE^U1 - H^U2 - H^H99^" splits into 6 fields: PC16, NODE, U1 - H, U2
            // - H, H99 and a trailing empty field.
            string[] values = msg.Split(new[] { '^' });
            // A line with no node field is neither applied nor relayed. IsPc16Loop has already
            // stored it as the last PC16, however.
            if (values.Length < 2) return false;
            string nodeCall = values[1];
            var nodeObj = cmd.Requester.GetPcxxNodeByCall(nodeCall);
            if (nodeObj == null)
            {
                // An unknown node is created as a signed-in, visible PCxx node under the
                // requester.
                nodeObj = new ArcObjs.ArcConnect(cmd.Requester.Om, nodeCall)
                {
                    Parent = cmd.Requester,
                    ConnectState = ArcInterfaces.ConnectStateType.PcxxNode,
                    IsVisible = true,
                    SignedIn = true
                };
                cmd.Requester.AddConnect(nodeObj);
            }

            const int HOP_INDEX = 0;
            // Starting at 2 skips the tag and the node call. Stopping at Length - 2 skips the hop
            // field and the empty field after the final '^'. In the 6-field example, only i = 2
            // and i = 3 are read.
            for (int i = 2; i < values.Length - 2; i++)
            {
                string userCall = values[i];
                // An entry without " - " after at least one character is skipped without notice.
                int splitLoc = userCall.IndexOf(" - ");
                if (i > HOP_INDEX && splitLoc > 0)
                {
                    string connectCall = userCall.Substring(0, splitLoc);
                    string connectHere = userCall.Substring(splitLoc + 3);

                    var connectObj = new ArcObjs.ArcConnect(cmd.Requester.Om, connectCall)
                    {
                        Here = connectHere,
                        Parent = nodeObj,
                        ConnectState = ArcInterfaces.ConnectStateType.PcxxUser,
                        IsVisible = true,
                        SignedIn = true
                    };
                    // Removing by call before adding keeps one entry per user under the node when
                    // a user is announced again.
                    nodeObj.RemovePcxxUserConnect(connectObj.Call);
                    nodeObj.AddConnect(connectObj);
                }
            }

            return !isLoop;
        }

        private static bool IsPc16Loop(NodeUserCmd cmd)
        {
            string nohopmsg = UtilsString.StripHop(cmd.Rx.Msg);
            if (nohopmsg == _lastPc16)
            {
                cmd.Rx.Msg = "Rejected [dupe] - " + cmd.Rx.Msg;
                cmd.Tx.DistroType = DistroType.ToNil;
                return true;
            }

            _lastPc16 = nohopmsg;
            return false;
        }
    }
}

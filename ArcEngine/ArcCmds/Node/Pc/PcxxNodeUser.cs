/*
 * Builds the PC19 node lines and PC16 user lines that describe this node's tree to one peer, and
 * appends them to cmd.Tx.Msg. BuildAndSend walks the tree recursively from ThisNode and packs
 * entries into lines that close once they pass 70 characters. It queues every PC19 line before any
 * PC16 line. Each instance keeps its lists from one walk. The static helpers publish a single PC16
 * or PC17 to all PCxx nodes when a user connects or disconnects.
 */
using System;
using ArcEngine.ArcCmds.Node.Pc;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcShared;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;
using System.Collections.Generic;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class PcxxNodeUser
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Completed PC19 lines, each ending in "H99^", in the order they were closed.
        /// </summary>
        private List<string> _pc19msgs;
        /// <summary>
        /// Completed PC16 lines, one or more per node that has publishable users.
        /// </summary>
        private List<string> _pc16msgs;
        /// <summary>
        /// The PC19 line currently being filled. StartNewPc19Msg moves it into _pc19msgs and resets
        /// it to "PC19^".
        /// </summary>
        private string _pc19Msg = "PC19^";
        /// <summary>
        /// The limit is checked after each append, so a line can exceed 70 characters by its last
        /// entry plus "H99^".
        /// </summary>
        private const int MaxMsgLength = 70;

        public PcxxNodeUser()
        {
            _pc19msgs = new List<string>();
            _pc16msgs = new List<string>();
        }

        public void BuildAndSend(NodeUserCmd cmd)
        {
            try
            {
                PrecisionTimer pt = new PrecisionTimer();
                pt.Start();
                if (!IsArcPassive(cmd))
                {
                    BuildPcxxNodeUserLists(cmd.Requester.Om.ThisNode, cmd);
                    // The timer covers only the tree walk. For example, 2 PC19 and 6 PC16 lines
                    // divide the duration by 8, and each logged line shows that average.
                    int totalMsgCnt = _pc19msgs.Count + _pc16msgs.Count;
                    pt.Stop();
                    // With no lines built, nothing is queued or logged.
                    if (totalMsgCnt > 0)
                    {
                        double durationAvg = pt.Duration / totalMsgCnt;
                        string duration = durationAvg.ToString("[0.00000] ");
                        SendNodes(cmd, duration);
                        SendUsers(cmd, duration);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        // ARC4 passive-mode links, outgoing or incoming, don't publish node/user info
        private static bool IsArcPassive(NodeUserCmd cmd)
        {
            // Only the link's own configured type is checked, so passive links send no tables in
            // either direction.
            switch (cmd.Requester.Io.IoCfg.Category)
            {
                case IoCategoryType.Client:
                    return ((ClientIoCfg)cmd.Requester.Io.IoCfg).Type == ClientIoType.Arc4Passive;
                case IoCategoryType.Server:
                    return ((ServerIoCfg)cmd.Requester.Io.IoCfg).Type == ServerIoType.Arc4Passive;
            }
            // Any other category is logged as an error and treated as passive, so no tables are
            // sent.
            _log.Error("Missing case in switch");
            return true;
        }

        /// <summary>
        /// A node that fails the test below, or that Pc9x will not project, is not descended into.
        /// Its whole subtree is therefore left out.
        /// </summary>
        private void BuildPcxxNodeUserLists(ArcConnect node, NodeUserCmd cmd)
        {
            if (cmd.Requester.Om.Pc9x != null && !cmd.Requester.Om.Pc9x.CanPublishProjection(node)) return;
            // This node is always included, and other PCxx nodes only when they are not
            // the peer being sent to, so the peer is never told about itself.
            if (node.ConnectState == ConnectStateType.PcxxNode && node.Call != cmd.Requester.Call ||
                node.Id == cmd.Requester.Om.ThisNode.Id)
            {
                // This node needs to know the call of the client node that this node is talking to
                // so that it doesn't send the local node a PC19 addressing itself
                string swVersion = node.Id == cmd.Requester.Om.ThisNode.Id
                    ? PcxxVersionIdentity.LocalPc19(node.SwVersion, cmd.Requester.LocalPcxxIdentityCode)
                    : node.SwVersion;
                // Each node adds "Here^Call^Conference^Version^" to the open line. Only this
                // node's version is rewritten with the requester's local identity code.
                _pc19Msg += node.Here + "^" + node.Call + "^" + node.Conference + "^"
                    + swVersion + "^";
                // For example, if an append brings the line to 75 characters, it is closed with
                // "H99^" and a fresh "PC19^" is begun.
                if (_pc19Msg.Length > MaxMsgLength) StartNewPc19Msg();

                BuildPcxxUserList(node, cmd);

                // The children include users as well. A user is neither a PCxx node nor ThisNode,
                // so the recursive call adds nothing for it.
                foreach (var knownNode in node.ArcConnects)
                {
                    BuildPcxxNodeUserLists(knownNode.Value, cmd);
                }

                // The check is true only in the outermost call, after the whole tree has been
                // walked, and it flushes the last partial line. A length above 5 means the line
                // holds more than the bare "PC19^".
                if (node.Id == cmd.Requester.Om.ThisNode.Id && _pc19Msg.Length > 5)
                {
                    StartNewPc19Msg();
                }
            }
        }

        private void BuildPcxxUserList(ArcConnect node, NodeUserCmd cmd)
        {
            string nodestr = "PC16^" + node.Call + "^";
            foreach (var user in node.ArcConnects)
            {
                // Only signed-in Telnet, ARC6 client, AGW/BPQ and PCxx users that Pc9x allows are
                // listed.
                if (cmd.Requester.Om.Pc9x != null && !cmd.Requester.Om.Pc9x.CanPublishProjection(user.Value)
                    || !user.Value.SignedIn
                    || user.Value.ConnectState != ConnectStateType.TelnetUser
                    && user.Value.ConnectState != ConnectStateType.ArxClient
                    && user.Value.ConnectState != ConnectStateType.AgwBpqUser
                    && user.Value.ConnectState != ConnectStateType.PcxxUser) continue;

                nodestr += user.Value.CallAndHere + "^";
                // When a line passes the limit after an append, it is closed with "H99^" and a new
                // "PC16^Node^" line is started for the same node.
                if (nodestr.Length > MaxMsgLength)
                {
                    nodestr += "H99^";
                    _pc16msgs.Add(nodestr);
                    nodestr = "PC16^" + node.Call + "^";
                }
            }
            // An empty line is "PC16^" plus the call plus "^", which is the call length plus 6.
            // Only a line that has gained at least one user entry passes this test and is flushed.
            if (nodestr.Length > node.Call.Length + 8)
            {
                nodestr += "H99^";
                _pc16msgs.Add(nodestr);
            }
        }

        private void StartNewPc19Msg()
        {
            _pc19Msg += "H99^";
            _pc19msgs.Add(_pc19Msg);
            _pc19Msg = "PC19^";
        }

        private void SendNodes(NodeUserCmd cmd, string duration)
        {
            foreach (string resp in _pc19msgs)
            {
                cmd.Tx.Msg.Add(resp);
                if (cmd.Requester.Om.ArcServerCfg.PcxxCfg.LogOutboundNodeUser)
                {
                    _log.Info(duration + cmd.Requester.Call + "<-" + resp);
                }
            }
        }

        private void SendUsers(NodeUserCmd cmd, string duration)
        {
            foreach (string resp in _pc16msgs)
            {
                cmd.Tx.Msg.Add(resp);
                if (cmd.Requester.Om.ArcServerCfg.PcxxCfg.LogOutboundNodeUser)
                {
                    _log.Info(duration + cmd.Requester.Call + "<-" + resp);
                }
            }
        }

        /// <summary>
        /// Unlike the PC17 helper, this one has no check that the parent is this node. The new cmd
        /// uses the parent as its requester, and its PC16 lists exactly one user.
        /// </summary>
        internal static void SendPcxxPc16UserConnect(ArcConnect connectedUserObj)
        {
            // PC16^Node^Call^Hop^
            string pc16 = "PC16^" + connectedUserObj.Parent.Call + "^" + connectedUserObj.CallAndHere + "^"
                + "H99^";

            NodeUserCmd cmd = new NodeUserCmd(connectedUserObj.Parent);
            cmd.Tx.Pcxx = pc16;
            cmd.Tx.DistroType = DistroType.ToPcxxNodes;
            Publish.Publisher publish = new Publish.Publisher();
            publish.Process(cmd);
        }

        internal static void SendPcxxPc17UserDisconnect(ArcConnect disconnectingUserObj)
        {
            // Only users whose parent is this node are announced as leaving.
            if (disconnectingUserObj.Parent.Id != disconnectingUserObj.Om.ThisNode.Id) return;
            // The disconnect is announced only for local Telnet, ARC6 client and AGW/BPQ users.
            if (disconnectingUserObj.ConnectState == ConnectStateType.TelnetUser
                || disconnectingUserObj.ConnectState == ConnectStateType.ArxClient
                || disconnectingUserObj.ConnectState == ConnectStateType.AgwBpqUser)
            {
                // PC17^Callsign^Node^Hop^
                string pc17 = "PC17^" + disconnectingUserObj.Call + "^" + disconnectingUserObj.Parent.Call + "^"
                    + "H99^";

                NodeUserCmd cmd = new NodeUserCmd(disconnectingUserObj.Parent);
                cmd.Tx.Pcxx = pc17;
                cmd.Tx.DistroType = DistroType.ToPcxxNodes;
                Publish.Publisher publisher = new Publish.Publisher();
                publisher.Process(cmd);
            }
        }
    }
}

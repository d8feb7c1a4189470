/*
 * Sends each raw node message to one handler. Null or oversized input disconnects the requester. A
 * message the Pc9x gate claims goes to the shared PCxx command queue. Otherwise the key is looked
 * up: PcxxNetCmdQueue handlers run inline, and every other handler is submitted to one static
 * dispatcher that all processor instances share. A queued handler checks, when it runs, that the
 * connection still has the same work owner and is still connected.
 */
using System;
using System.Reflection;
using log4net;
using ArcEngine.ArcObjs;
using ArcEngine.ArcCmds.UserProcessor;

namespace ArcEngine.ArcCmds.NodeProcessor;

internal sealed class NodeCmdProcessor
{
    private readonly ObjectManager _om;
    private readonly NodeCmdLookup _nodeCmdLookup;
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// One static dispatcher serves every instance, and its error callback logs failures without
    /// the message text.
    /// </summary>
    private static readonly CommandDispatcher Work = new CommandDispatcher(
        (owner, ex) => _log.Error("Node command execution failed (payload omitted).", ex), 256, 8192, 8);

    private delegate NodeUserCmd CmdDelegate(NodeUserCmd userUserCmd);

    internal static void CancelOwner(object owner) => Work.CancelOwner(owner);

    internal static CommandDispatchSnapshot Snapshot() => Work.Snapshot();

    internal static CommandOwnerSnapshot SnapshotOwner(object owner) => Work.SnapshotOwner(owner);

    internal NodeCmdProcessor(ObjectManager om)
    {
        _om = om;
        _nodeCmdLookup = new NodeCmdLookup();
    }

    internal void Execute(string msg, ArcConnect requester)
    {
        NodeUserCmd userCmd = null;
        object owner = null;
        try
        {
            // Input over 1048576 characters is rejected before any parsing or queueing.
            if (msg == null || msg.Length > 1048576)
            {
                requester.Disconnect();
                return;
            }

            userCmd = new NodeUserCmd(requester) { Rx = { Msg = msg } };
            IArcCmd theArcCmd = null;
            // The Pc9x gate is consulted before the key lookup, so a queued message is never
            // dispatched here.
            if (_om.Pc9x != null && _om.Pc9x.ShouldQueue(msg))
            {
                _om.Caches.PcxxCmdQueue.AddCmd(userCmd);
                return;
            }
            else
            {
                NodeCmdCfg cmdCfg = _nodeCmdLookup.GetCmdTag(userCmd.Rx.CmdKey);
                // Unknown keys and entries with no code name are dropped without logging.
                if (cmdCfg == null || string.IsNullOrEmpty(cmdCfg.CodeName))
                {
                    return;
                }
                else
                {
                    theArcCmd = _om.Factory.GetNodeUserCommand(cmdCfg.CodeName);
                    // These handlers run on the calling thread and bypass the dispatcher and its
                    // owner check.
                    if (cmdCfg.CodeName == "PcxxNetCmdQueue")
                    {
                        theArcCmd.Exec(userCmd);
                        return;
                    }
                }
            }

            // The owner is captured at submit time. The lambda compares it with the current
            // NodeWorkOwner, so work left from a replaced owner is skipped.
            owner = requester.NodeWorkOwner;
            // The message length is passed to the dispatcher as the item's size. If TrySubmit
            // returns false, the requester is disconnected.
            if (!Work.TrySubmit(owner, () => { if (ReferenceEquals(owner, requester.NodeWorkOwner) && requester.Io.IsConnected) theArcCmd.Exec(userCmd); }, msg.Length))
            {
                requester.Disconnect();
            }
        }
        catch (Exception e)
        {
            // Also catches the NullReferenceException from a null requester and failures of inline
            // handlers, and logs them without the payload.
            _log.Error("Node command dispatch failed (payload omitted).", e);
        }
    }

}

/*
 * Queues a delegate with its arguments onto the thread pool. When the delegate returns a
 * NodeUserCmd whose Tx distribution is not ToNil, it hands that command to a new Publisher.
 */
using System;
using System.Threading;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds;

internal sealed class CmdThreadPoolHelper
{
    #region ThreadPool Helper
    /// <summary>
    /// Kept in a static field, so every Invoke reuses the same WaitCallback instance.
    /// </summary>
    private static readonly WaitCallback DynamicInvokeShim = CommandInvoker;

    private static void CommandInvoker(object o)
    {
        var cmd = (NodeUserCommand) o;
        cmd.InvokeCommand();
    }

    /// <summary>
    /// Returns what QueueUserWorkItem returns. The command itself runs later on a pool thread.
    /// </summary>
    internal static bool Invoke(NodeUserCommand nodeUserCommand) =>
        ThreadPool.QueueUserWorkItem(DynamicInvokeShim, nodeUserCommand);

    #endregion
}

internal sealed class NodeUserCommand
{
    private readonly Delegate _target;
    private readonly object[] _args;
    public object Result { get; private set; }

    public NodeUserCommand(Delegate d, object[] args)
    {
        _target = d;
        _args = args;
    }

    public void InvokeCommand()
    {
        Result = _target.DynamicInvoke(_args);
        // Only a NodeUserCmd result is published. Any other result, or null, is just stored in
        // Result.
        if (Result is NodeUserCmd nodeUserCmd && nodeUserCmd.Tx.DistroType != DistroType.ToNil)
        {
            var p = new Publisher();
            p.Process(nodeUserCmd);
        }
    }
}

/*
 * Builds a table from node message key to command config once, at construction, and looks up
 * configs by exact key.
 */
using System;
using System.Collections;
using System.Reflection;
using log4net;

namespace ArcEngine.ArcCmds.NodeProcessor;

internal sealed class NodeCmdLookup
{
    private readonly Hashtable _hash;
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public NodeCmdLookup()
    {
        var cfgs = new NodeCmdCfgs();
        _hash = new Hashtable();
        try
        {
            foreach (NodeCmdCfg cmd in cfgs.List)
            {
                // Hashtable.Add throws on a duplicate key, and the catch sits outside the loop, so
                // registration stops at the first duplicate.
                _hash.Add(cmd.Key, cmd);
            }
        }
        catch (Exception e)
        {
            _log.Error(e.Message);
        }
    }

    public NodeCmdCfg GetCmdTag(string msg)
    {
        // The Hashtable indexer returns null for an unknown key, so callers must check for null.
        return (NodeCmdCfg) _hash[msg];
    }
}

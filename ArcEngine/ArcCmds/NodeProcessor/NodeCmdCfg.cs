/*
 * Pairs a node message key with the code name that is resolved into the handler for that key.
 */
namespace ArcEngine.ArcCmds.NodeProcessor;

public sealed class NodeCmdCfg
{
    public string Key { get; set; }
    public string CodeName { get; set; }

    public NodeCmdCfg()
    {
    }

    public NodeCmdCfg(string key, string codeName)
    {
        Key = key;
        CodeName = codeName;
    }
}

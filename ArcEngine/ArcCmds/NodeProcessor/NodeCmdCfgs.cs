using System.Collections.Generic;

namespace ArcEngine.ArcCmds.NodeProcessor;

internal sealed class NodeCmdCfgs
{
    public List<NodeCmdCfg> List;

    public NodeCmdCfgs()
    {
        List = new List<NodeCmdCfg>();
        Init();
    }

    /// <summary>
    /// Keys must be unique. NodeCmdLookup puts them in a Hashtable, where a duplicate throws and
    /// every later entry is left unregistered. Code names may repeat: the WELVONEX_ and ARC_ node
    /// keys share handlers, and PC16, PC17, PC19 and PC21 all map to PcxxNetCmdQueue.
    /// </summary>
    private void Init()
    {
        List.Add(new NodeCmdCfg("AR17", "Ar17DxSpot"));
        List.Add(new NodeCmdCfg("AR19", "Ar19AnnWx"));
        List.Add(new NodeCmdCfg("PC11", "Pc11DxSpot"));
        List.Add(new NodeCmdCfg("PC12", "Pc12AnnWx"));
        // NodeCmdProcessor runs PcxxNetCmdQueue inline rather than through its dispatcher.
        List.Add(new NodeCmdCfg("PC16", "PcxxNetCmdQueue"));
        List.Add(new NodeCmdCfg("PC17", "PcxxNetCmdQueue"));
        List.Add(new NodeCmdCfg("PC18", "Pc18Init"));
        List.Add(new NodeCmdCfg("PC19", "PcxxNetCmdQueue"));
        List.Add(new NodeCmdCfg("PC20", "Pc20InitTurnaround"));
        List.Add(new NodeCmdCfg("PC21", "PcxxNetCmdQueue"));
        List.Add(new NodeCmdCfg("PC22", "Pc22InitComplete"));
        List.Add(new NodeCmdCfg("PC23", "Pc23WwvSpot"));
        List.Add(new NodeCmdCfg("PC73", "Pc73WcySpot"));
        List.Add(new NodeCmdCfg("PC38", "Pc38InitStart"));
        List.Add(new NodeCmdCfg("PC41", "Pc41UserInfo"));
        List.Add(new NodeCmdCfg("PC51", "Pc51Ping"));
        List.Add(new NodeCmdCfg("AR99", "Ar99DxSpotTelnet"));
        List.Add(new NodeCmdCfg("AR98", "Ar98DxSpotMirc"));
        List.Add(new NodeCmdCfg("AR97", "Ar97DxRbnPlaybackSpot"));
        List.Add(new NodeCmdCfg("WELVONEX_Node_Dx", "DxSpotArx"));
        List.Add(new NodeCmdCfg("WELVONEX_Node_AnnWx", "AnnWxArx"));
        List.Add(new NodeCmdCfg("WELVONEX_Node_Wwv", "WwvSpotArx"));
        List.Add(new NodeCmdCfg("WELVONEX_Node_Wcy", "WcySpotArx"));
        List.Add(new NodeCmdCfg("ARC_Node_Dx", "DxSpotArx"));
        List.Add(new NodeCmdCfg("ARC_Node_AnnWx", "AnnWxArx"));
        List.Add(new NodeCmdCfg("ARC_Node_Wwv", "WwvSpotArx"));
        List.Add(new NodeCmdCfg("ARC_Node_Wcy", "WcySpotArx"));
        List.Add(new NodeCmdCfg("WELVONEX_Client_DxSpot", "DxSpotClient"));
        List.Add(new NodeCmdCfg("WELVONEX_Client_AnnWxSpot", "AnnWxSpotClient"));
    }
}

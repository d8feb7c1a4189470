using System.Collections.Generic;

namespace ArcEngine.ArcCmds;

/// <summary>
/// The outgoing part of a command: the text lines, how and to whom they are distributed, and the
/// prepared node (PCxx, ARxx, node XML) and client (XML) forms of a spot.
/// </summary>
public sealed class TxNodeUserCmd
{
    public List<string> Msg { get; set; } = new List<string>();
    public DistroType DistroType { get; set; } = DistroType.ToRequester;
    public MsgType MsgType { get; set; } = MsgType.General;

    /// <summary>Id of the spot in its cache, used for filter checks and temporary-cache cleanup.</summary>
    public int Id { get; set; }

    public string Pcxx { get; set; }
    public string Arxx { get; set; }
    public string NodeXml { get; set; }
    public string ClientXml { get; set; }

    /// <summary>Whether the node identity is appended when the lines are sent.</summary>
    public bool AddId { get; set; } = true;

    /// <summary>Target of the message, such as a chat room name.</summary>
    public string To { get; set; }

    /// <summary>Never null, so distribution can read the spot extensions of any message.</summary>
    public DxCmdMsgExt DxCmdMsgExt { get; set; } = new DxCmdMsgExt();
}

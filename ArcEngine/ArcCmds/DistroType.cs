namespace ArcEngine.ArcCmds;

/// <summary>
/// Values follow declaration order, so inserting a member renumbers the rest.
/// </summary>
public enum DistroType
{
    ToRequester,
    ToAll,
    ToCall,
    ToCallPlusSsids,
    ToPubChatRoom,
    ToPvtChatRoom,
    ToNil,
    ToNode,
    ToNodes,
    ToPcxxNodes,
    ToUsers,
    /// <summary>Accepted spot: relayed to the connected nodes and shown to the connected users whose settings pass it.</summary>
    ToConnectedClientsOnly,
    /// <summary>Echo only to the requester: a DXTEST spot, or the notice for a refused local spot.</summary>
    ToMatchingEchoReqt,
    /// <summary>Refused relayed spot: nothing is sent on; the notice stays with the source.</summary>
    ToSourceOnly
}

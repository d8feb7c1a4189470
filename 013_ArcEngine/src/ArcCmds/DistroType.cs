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
    ToUsers
}

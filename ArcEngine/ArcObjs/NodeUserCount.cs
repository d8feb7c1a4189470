namespace ArcEngine.ArcObjs
{
    /// <summary>Nodes and users counted over a node tree by ArcConnect.GetNodeUserCount.</summary>
    public sealed class NodeUserCount
    {
        public int NodeCnt { get; set; }

        public int UserCnt { get; set; }
    }
}

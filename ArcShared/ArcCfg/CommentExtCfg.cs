namespace ArcShared.ArcCfg
{
    /// <summary>
    /// SET/DX/EXTENSION choices: extra data written into the comment field of a DX spot line when
    /// there is room (Eos: at the end of the line instead). All are off by default.
    /// </summary>
    public class CommentExtCfg
    {
        public bool Lotw { get; set; }
        public bool Cty { get; set; }
        public bool State { get; set; }
        public bool Loc { get; set; }
        public bool Section { get; set; }
        public bool County { get; set; }
        public bool Grid { get; set; }
        public bool CqZone { get; set; }
        public bool ItuZone { get; set; }
        public bool Name { get; set; }
        public bool SkimmerQuality { get; set; }
        public bool SpotterCty { get; set; }
        public bool SpotterState { get; set; }
        public bool SpotterLoc { get; set; }
        public bool SpotterCont { get; set; }
        public bool Eos { get; set; }
    }
}

using ArcInterfaces.Spots;

namespace ArcEngine.ArcCmds;

/// <summary>
/// Per-spot details that user output appends to the DX line according to each user's comment
/// extension settings.
/// </summary>
public sealed class DxCmdMsgExt
{
    public bool Lotw { get; set; }
    public string SkimmerQuality { get; set; } = string.Empty;
    public string Cty { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string ArrlSection { get; set; } = string.Empty;
    public string County { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public byte CqZone { get; set; }
    public byte ItuZone { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Grid { get; set; } = string.Empty;
    public string SpotterCty { get; set; } = string.Empty;
    public string SpotterState { get; set; } = string.Empty;
    public string SpotterCont { get; set; } = string.Empty;
    public bool Beacon { get; set; }
    public bool Skimmer { get; set; }

    /// <summary>The whole spot, kept for skimmer spots only.</summary>
    public DxSpot SkimmerReport { get; set; }
}

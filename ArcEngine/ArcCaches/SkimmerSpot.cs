using System;

namespace ArcEngine.ArcCaches;

/// <summary>
/// One skimmer report held in a band's recent-spot bin: who heard which call where and when.
/// </summary>
public sealed class SkimmerSpot
{
    /// <summary>
    /// Spotted callsign
    /// </summary>
    public string Call { get; set; }

    /// <summary>
    /// Reporting skimmer
    /// </summary>
    public string Spotter { get; set; }

    /// <summary>
    /// Frequency in hertz
    /// </summary>
    public int FreqHz { get; set; }

    /// <summary>
    /// Skimmer timestamp of the report
    /// </summary>
    public DateTime Dts { get; set; }

    public override string ToString() => $"{Call} {Spotter} {FreqHz} {Dts}";
}

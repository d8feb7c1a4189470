using System.Collections.Concurrent;
using ArcInterfaces.Spots;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Per band: for each DXCC entity spotted, the skimmers that reported it (SHOW/SKIMCTY).
/// </summary>
public sealed class SkimmerCtyCoverageCache
{
    /// <summary>
    /// Coverage by country prefix
    /// </summary>
    public readonly ConcurrentDictionary<string, SkimmerCtyCoverageData> CtyCoverageDict = new ConcurrentDictionary<string, SkimmerCtyCoverageData>();

    /// <summary>
    /// Records the spot's skimmer under the spotted station's country and returns how many
    /// skimmers now cover that country.
    /// </summary>
    internal int Update(DxSpot dx)
    {
        if (string.IsNullOrEmpty(dx.Cty) || string.IsNullOrEmpty(dx.Spotter)) return 0;
        var data = CtyCoverageDict.GetOrAdd(dx.Cty, key => new SkimmerCtyCoverageData());
        data.Update(dx);
        return data.SkimmerCoverage.Count;
    }

    /// <summary>
    /// Drops skimmers not heard for ageMinutes.
    /// </summary>
    internal void Maintain(int ageMinutes)
    {
        foreach (var pair in CtyCoverageDict.ToArray())
        {
            pair.Value.Maintain(ageMinutes);
        }
    }
}

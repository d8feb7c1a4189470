using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ArcInterfaces.Spots;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Tracking skimmer (spotter) coverage by DXCC entities from the admin display
/// </summary>
public sealed class SkimmerCtyCoverageData
{
    /// <summary>
    /// List of country info for skimmer spotters
    /// </summary>
    public readonly ConcurrentDictionary<string, DateTime> SkimmerCoverage;

    public SkimmerCtyCoverageData()
    {
        SkimmerCoverage = new();
    }

    /// <summary>
    /// Update from a new spot being outputted
    /// </summary>
    /// <param name="dx"></param>
    internal void Update(DxSpot dx)
    {
        var timestamp = dx.Dts;
        // Keeps the newest timestamp per spotter, so an older spot arriving late never pulls the
        // entry back.
        SkimmerCoverage.AddOrUpdate(dx.Spotter, timestamp, (key, previous) => timestamp > previous ? timestamp : previous);
    }

    /// <summary>
    /// Maintenance tops up at 5x the admin interface displayed period
    /// </summary>
    /// <param name="ageMinutes"></param>
    internal void Maintain(int ageMinutes)
    {
        try
        {
            // Removing the snapshot pair only deletes it if the value is unchanged, so a spotter
            // refreshed since the snapshot stays.
            foreach (var kvp in SkimmerCoverage.ToArray())
            {
                // Ages are measured against UtcNow, so Dts is taken as UTC; with ageMinutes 10 an
                // entry goes at 11 minutes.
                if ((DateTime.UtcNow - kvp.Value).TotalMinutes >= ageMinutes + 1)
                    ((ICollection<KeyValuePair<string, DateTime>>)SkimmerCoverage).Remove(kvp);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
    }

    private static readonly ILog _log = LogManager.GetLogger("SkimmerCtyCoverageData");
}

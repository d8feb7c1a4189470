using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// In memory, scoped to individual skimmer servers, updated in prefetch using the validity tag
/// </summary>
public sealed class SkimmerServerCache
{
    /// <summary>
    /// Server data by server callsign
    /// </summary>
    public ConcurrentDictionary<string, SkimmerServerData> Dictionary;

    /// <summary>
    /// Constructor
    /// </summary>
    public SkimmerServerCache()
    {
        Dictionary = new ConcurrentDictionary<string, SkimmerServerData>();
    }

    /// <summary>
    /// Update with prefetch, returns sserver QSY percentage
    /// </summary>
    /// <param name="call"></param>
    /// <param name="quality"></param>
    /// <returns></returns>
    public float Update(string call, SkimmerCt1bohCache.SkimmerQualityType quality)
    {
        // GetOrAdd may run the factory more than once under contention, but every caller gets the
        // one stored instance, so Record always lands on the shared data.
        var serverData = Dictionary.GetOrAdd(call, key => new SkimmerServerData { Call = key });

        // Record the quality
        serverData.Record(quality);

        // Return qsy percentage
        return serverData.GetQsyPercentage();
    }

    /// <summary>
    /// Maintenance
    /// </summary>
    public void OneMinMaint()
    {
        // Rotates over a ToArray snapshot so servers added meanwhile don't break the loop; an
        // exception stops rotation for the remaining servers and is only logged.
        try
        {
            // Rotate all server stats
            foreach (var kvp in Dictionary.ToArray())
                kvp.Value.RotateMinute();
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
        }
    }

    private static readonly ILog _log = LogManager.GetLogger("SkimmerServerDataCache");
}

/// <summary>
/// Cache for spots
/// </summary>
public sealed class SkimmerSpotBins
{
    /// <summary>
    /// Spots
    /// </summary>
    public List<SkimmerSpot> Spots;

    /// <summary>
    /// Constructor
    /// </summary>
    public SkimmerSpotBins()
    {
        Spots = [];
    }
}

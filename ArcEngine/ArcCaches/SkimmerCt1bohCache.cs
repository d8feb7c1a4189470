using System;
using System.Collections.Generic;
using System.Reflection;
using ArcInterfaces.Spots;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Grades CW/RTTY skimmer spots by cross-checking them against the other skimmers' recent reports
/// on the same band: a call heard by enough skimmers near one frequency is valid, a valid call
/// heard again elsewhere has moved (QSY), and a rare call next to a valid one of nearly the same
/// spelling is a busted decode.
/// </summary>
public sealed class SkimmerCt1bohCache
{
    /// <summary>
    /// Grade of a skimmer spot
    /// </summary>
    public enum SkimmerQualityType
    {
        Unknown = 0,
        Valid = 1,
        Qsy = 2,
        Busted = 3,
        BustedOverride = 4
    }

    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Per-skimmer quality counts
    /// </summary>
    public SkimmerServerCache SkimmerServerDataCache { get; private set; }

    public SkimmerBandProcessor Skim160Processor { get; private set; }
    public SkimmerBandProcessor Skim80Processor { get; private set; }
    public SkimmerBandProcessor Skim40Processor { get; private set; }
    public SkimmerBandProcessor Skim30Processor { get; private set; }
    public SkimmerBandProcessor Skim20Processor { get; private set; }
    public SkimmerBandProcessor Skim17Processor { get; private set; }
    public SkimmerBandProcessor Skim15Processor { get; private set; }
    public SkimmerBandProcessor Skim12Processor { get; private set; }
    public SkimmerBandProcessor Skim10Processor { get; private set; }
    public SkimmerBandProcessor Skim6Processor { get; private set; }

    public SkimmerCt1bohCache()
    {
        SkimmerServerDataCache = new SkimmerServerCache();
        Skim160Processor = new SkimmerBandProcessor(1800, 2000);
        Skim80Processor = new SkimmerBandProcessor(3500, 4000);
        Skim40Processor = new SkimmerBandProcessor(7000, 7300);
        Skim30Processor = new SkimmerBandProcessor(10100, 10150);
        Skim20Processor = new SkimmerBandProcessor(14000, 14350);
        Skim17Processor = new SkimmerBandProcessor(18068, 18168);
        Skim15Processor = new SkimmerBandProcessor(21000, 21450);
        Skim12Processor = new SkimmerBandProcessor(24890, 24990);
        Skim10Processor = new SkimmerBandProcessor(28000, 29700);
        Skim6Processor = new SkimmerBandProcessor(50000, 54000);
        _log.Info("Skimmer CT1BOH Cache Loaded");
    }

    private IEnumerable<SkimmerBandProcessor> Processors()
    {
        yield return Skim160Processor;
        yield return Skim80Processor;
        yield return Skim40Processor;
        yield return Skim30Processor;
        yield return Skim20Processor;
        yield return Skim17Processor;
        yield return Skim15Processor;
        yield return Skim12Processor;
        yield return Skim10Processor;
        yield return Skim6Processor;
    }

    /// <summary>
    /// Grades the spot. pct is the reporting skimmer's QSY percentage, ctyCt the number of
    /// skimmers covering the spotted country on the band, and last the valid call a busted
    /// report most likely stands for (empty otherwise). Spots outside the skimmer bands are
    /// Unknown.
    /// </summary>
    public SkimmerQualityType GetSkimmerQualityCt1boh(DxSpot dx, out float pct, out int ctyCt, out string last)
    {
        last = string.Empty;
        ctyCt = 0;
        var quality = SkimmerQualityType.Unknown;
        try
        {
            foreach (var processor in Processors())
            {
                if (processor.Contains(dx.Freq))
                {
                    quality = processor.Grade(dx, out last);
                    ctyCt = processor.SkimCtyCoverageCache.Update(dx);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex.Message);
            quality = SkimmerQualityType.Unknown;
        }
        pct = string.IsNullOrEmpty(dx.Spotter) ? 0f : SkimmerServerDataCache.Update(dx.Spotter, quality);
        return quality;
    }

    /// <summary>
    /// Once a minute: rotates the skimmer counts and ages out old reports and coverage.
    /// </summary>
    public void OneMinMaint()
    {
        SkimmerServerDataCache.OneMinMaint();
        var now = DateTime.UtcNow;
        foreach (var processor in Processors())
        {
            processor.Maintain(now);
        }
    }
}

/// <summary>
/// Recent skimmer reports of one band and the calls found valid on it.
/// </summary>
public sealed class SkimmerBandProcessor
{
    /// <summary>
    /// Reports closer than this are taken as the same signal.
    /// </summary>
    private const int ToleranceHz = 300;
    /// <summary>
    /// Distinct skimmers needed for a valid call.
    /// </summary>
    private const int ValidSkimmers = 3;
    private const int SpotMinutes = 10;
    private const int ValidMinutes = 30;
    private const int CoverageMinutes = 10;

    private readonly float _lowKhz;
    private readonly float _highKhz;
    private readonly object _gate = new object();
    private readonly SkimmerSpotBins _bins = new SkimmerSpotBins();
    private readonly Dictionary<string, SkimmerValidSpot> _valid = new Dictionary<string, SkimmerValidSpot>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Country coverage of the band
    /// </summary>
    public SkimmerCtyCoverageCache SkimCtyCoverageCache { get; private set; }

    internal SkimmerBandProcessor(float lowKhz, float highKhz)
    {
        _lowKhz = lowKhz;
        _highKhz = highKhz;
        SkimCtyCoverageCache = new SkimmerCtyCoverageCache();
    }

    internal bool Contains(float freqKhz)
    {
        return freqKhz >= _lowKhz && freqKhz <= _highKhz;
    }

    internal SkimmerCt1bohCache.SkimmerQualityType Grade(DxSpot dx, out string last)
    {
        last = string.Empty;
        var call = (dx.Call ?? string.Empty).ToUpperInvariant();
        var spotter = (dx.Spotter ?? string.Empty).ToUpperInvariant();
        var spot = new SkimmerValidSpot(call, dx.Freq, dx.Dts);
        lock (_gate)
        {
            // Reports older than the window are dropped here as well as in Maintain, so the bin
            // stays bounded when no timer runs. The report then joins the bin, so it counts
            // towards its own call.
            var spotLimit = DateTime.UtcNow.AddMinutes(-SpotMinutes);
            _bins.Spots.RemoveAll(old => old.Dts < spotLimit);
            _bins.Spots.Add(new SkimmerSpot { Call = call, Spotter = spotter, FreqHz = spot.FreqHz, Dts = dx.Dts });
            var near = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var other in _bins.Spots)
            {
                if (Math.Abs(other.FreqHz - spot.FreqHz) > ToleranceHz) continue;
                HashSet<string> skimmers;
                if (!near.TryGetValue(other.Call, out skimmers))
                {
                    skimmers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    near.Add(other.Call, skimmers);
                }
                skimmers.Add(other.Spotter);
            }
            int own = near.TryGetValue(call, out var ownSkimmers) ? ownSkimmers.Count : 0;

            // A nearly identical call reported by more skimmers at this frequency wins.
            string likely = null;
            int likelyCount = 0;
            foreach (var pair in near)
            {
                if (string.Equals(pair.Key, call, StringComparison.OrdinalIgnoreCase)) continue;
                if (pair.Value.Count >= ValidSkimmers && pair.Value.Count > own && pair.Value.Count > likelyCount && IsSimilar(call, pair.Key))
                {
                    likely = pair.Key;
                    likelyCount = pair.Value.Count;
                }
            }

            if (own >= ValidSkimmers)
            {
                SkimmerValidSpot previous;
                bool moved = _valid.TryGetValue(call, out previous) && Math.Abs(previous.FreqHz - spot.FreqHz) > ToleranceHz;
                _valid[call] = spot;
                if (likely == null)
                {
                    return moved ? SkimmerCt1bohCache.SkimmerQualityType.Qsy : SkimmerCt1bohCache.SkimmerQualityType.Valid;
                }
            }
            if (likely != null)
            {
                last = likely;
                // A call that has enough reports of its own is not called busted outright.
                return own >= 2 ? SkimmerCt1bohCache.SkimmerQualityType.BustedOverride : SkimmerCt1bohCache.SkimmerQualityType.Busted;
            }
            SkimmerValidSpot known;
            if (_valid.TryGetValue(call, out known) && Math.Abs(known.FreqHz - spot.FreqHz) > ToleranceHz)
            {
                // A call found valid elsewhere on the band and now heard here has moved.
                return SkimmerCt1bohCache.SkimmerQualityType.Qsy;
            }
            return SkimmerCt1bohCache.SkimmerQualityType.Unknown;
        }
    }

    /// <summary>
    /// Same length with one differing character, or one character added or missing.
    /// </summary>
    private static bool IsSimilar(string a, string b)
    {
        if (a.Length == b.Length)
        {
            int differences = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (char.ToUpperInvariant(a[i]) != char.ToUpperInvariant(b[i]) && ++differences > 1) return false;
            }
            return differences == 1;
        }
        if (Math.Abs(a.Length - b.Length) != 1) return false;
        var longer = a.Length > b.Length ? a : b;
        var shorter = a.Length > b.Length ? b : a;
        for (int skip = 0; skip < longer.Length; skip++)
        {
            if (string.Equals(longer.Remove(skip, 1), shorter, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    internal void Maintain(DateTime now)
    {
        lock (_gate)
        {
            var spotLimit = now.AddMinutes(-SpotMinutes);
            _bins.Spots.RemoveAll(spot => spot.Dts < spotLimit);
            var validLimit = now.AddMinutes(-ValidMinutes);
            var expired = new List<string>();
            foreach (var pair in _valid)
            {
                if (pair.Value.Dts < validLimit) expired.Add(pair.Key);
            }
            foreach (var call in expired) _valid.Remove(call);
        }
        SkimCtyCoverageCache.Maintain(CoverageMinutes);
    }
}

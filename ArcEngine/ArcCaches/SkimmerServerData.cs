using System;
using System.Globalization;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Quality counts of one skimmer server over the last hour, kept in one-minute slots that
/// RotateMinute advances.
/// </summary>
public sealed class SkimmerServerData
{
    private const int Minutes = 60;
    private readonly object _gate = new object();
    private readonly int[,] _counts = new int[Minutes, 5];
    private int _slot;

    /// <summary>
    /// Skimmer server callsign
    /// </summary>
    public string Call { get; set; }

    /// <summary>
    /// Counts one graded spot in the current minute.
    /// </summary>
    public void Record(SkimmerCt1bohCache.SkimmerQualityType quality)
    {
        lock (_gate)
        {
            _counts[_slot, (int)quality]++;
        }
    }

    /// <summary>
    /// Starts a new minute, dropping the counts of the oldest one.
    /// </summary>
    public void RotateMinute()
    {
        lock (_gate)
        {
            _slot = (_slot + 1) % Minutes;
            for (int quality = 0; quality < 5; quality++) _counts[_slot, quality] = 0;
        }
    }

    private int Count(SkimmerCt1bohCache.SkimmerQualityType quality)
    {
        int total = 0;
        lock (_gate)
        {
            for (int minute = 0; minute < Minutes; minute++) total += _counts[minute, (int)quality];
        }
        return total;
    }

    public int UnknownCount => Count(SkimmerCt1bohCache.SkimmerQualityType.Unknown) + Count(SkimmerCt1bohCache.SkimmerQualityType.BustedOverride);
    public int ValidCount => Count(SkimmerCt1bohCache.SkimmerQualityType.Valid);
    public int QsyCount => Count(SkimmerCt1bohCache.SkimmerQualityType.Qsy);
    public int BustedCount => Count(SkimmerCt1bohCache.SkimmerQualityType.Busted);
    public int TotalCount => UnknownCount + ValidCount + QsyCount + BustedCount;

    /// <summary>
    /// Share of the graded spots that were QSY reports, in percent; 0 when nothing was graded.
    /// </summary>
    public float GetQsyPercentage()
    {
        int total = TotalCount;
        return total == 0 ? 0f : QsyCount * 100f / total;
    }

    /// <summary>
    /// One SHOW/SKIMMER line under " Call      FreqQSY%  TotCnt   ?Cnt  ValidCnt  QsyCnt BustCnt".
    /// </summary>
    public override string ToString()
    {
        return " " + (Call ?? string.Empty).PadRight(10)
            + GetQsyPercentage().ToString("0.0", CultureInfo.InvariantCulture).PadLeft(8)
            + TotalCount.ToString(CultureInfo.InvariantCulture).PadLeft(8)
            + UnknownCount.ToString(CultureInfo.InvariantCulture).PadLeft(7)
            + ValidCount.ToString(CultureInfo.InvariantCulture).PadLeft(10)
            + QsyCount.ToString(CultureInfo.InvariantCulture).PadLeft(8)
            + BustedCount.ToString(CultureInfo.InvariantCulture).PadLeft(8);
    }
}

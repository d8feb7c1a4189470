using System;
namespace ArcEngine.ArcCaches;

/// <summary>
/// In memory in the processing pipleine to determine the valid flag
/// </summary>
public sealed class SkimmerValidSpot
{
    private string _call;

    internal int _frequencyHz;

    internal DateTime _receivedAt;

    /// <summary>
    /// Callsign
    /// </summary>
    public string Call { get => _call; set => _call = value; }

    /// <summary>
    /// Frequency in hertz
    /// </summary>
    public int FreqHz { get => _frequencyHz; set => _frequencyHz = value; }

    /// <summary>
    /// Received At timestamp eg skimmer timestamp of the received spot
    /// </summary>
    public DateTime Dts { get => _receivedAt; set => _receivedAt = value; }

    /// <summary>
    /// Constructore with integere frequency to support ft spots with different frequencies for the same 
    /// reported qsy but different taps
    /// </summary>
    /// <param name="call"></param>
    /// <param name="freq"></param>
    /// <param name="dts"></param>
    public SkimmerValidSpot(string call, int freq, DateTime dts)
    {
        Call = call;
        // Stored as given, so callers pass whole hertz here.
        FreqHz = freq;
        Dts = dts;
    }

    /// <summary>
    /// Constructore with float frequency to support CW and RTTY spots where the frequency is rounded to the
    /// nearest Hz which is correct anyway due to digial signal rough estimate accuracy
    /// </summary>
    /// <param name="call"></param>
    /// <param name="freq"></param>
    /// <param name="dts"></param>
    public SkimmerValidSpot(string call, float freq, DateTime dts)
    {
        Call = call;
        // The float is taken as kHz and scaled to Hz, e.g. 14025.5 becomes 14025500;
        // Convert.ToInt32 rounds to nearest and throws OverflowException above int range.
        FreqHz = Convert.ToInt32(freq * 1000);
        Dts = dts;
    }

    /// <summary>
    /// To string
    /// </summary>
    /// <returns></returns>
    public override string ToString() => $"{Call} {FreqHz} {Dts}";
}

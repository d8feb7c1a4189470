/*
 * Tidies a spot's comment, then asks the skimmer quality cache to classify the spot. The result is
 * copied onto the spot as one boolean flag and a short quality label, together with the QSY
 * percentage and the country count that the cache returns.
 */
using ArcInterfaces.Spots;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Spot processor for skimmer spots
/// </summary>
public static class Ct1bohSpotProcessor
{
    public static void Apply(DxSpot dx, SkimmerCt1bohCache cache)
    {
        // Trim runs first and ScrubSpaces works on its result; dx.Comment must not be null here.
        dx.Comment = UtilsString.ScrubSpaces(dx.Comment.Trim());

        switch (cache.GetSkimmerQualityCt1boh(dx, out var pct, out var ctyCt, out var last))
        {
            case SkimmerCt1bohCache.SkimmerQualityType.Unknown:
                dx.IsSkimUnknown = true;
                dx.SkimQualityFlag = " ?";
                break;

            case SkimmerCt1bohCache.SkimmerQualityType.Valid:
                dx.IsSkimValid = true;
                dx.SkimQualityFlag = " V";
                break;

            case SkimmerCt1bohCache.SkimmerQualityType.Qsy:
                dx.IsSkimQsy = true;
                dx.SkimQualityFlag = " Q";
                break;

            case SkimmerCt1bohCache.SkimmerQualityType.Busted:
                dx.IsSkimBusted = true;
                dx.SkimQualityFlag = $"{last} B";
                break;

            // BustedOverride marks the spot unknown rather than busted, but still puts the last
            // value in front of the label, as in "{last} ?".
            case SkimmerCt1bohCache.SkimmerQualityType.BustedOverride:
                dx.IsSkimUnknown = true;
                dx.SkimQualityFlag = $"{last} ?";
                break;
        }

        // These two are set for every outcome, including any quality type the switch does not
        // match.
        dx.SkimFreqQsyPercent = pct;
        dx.SkimCtyCnt = ctyCt;
    }
}

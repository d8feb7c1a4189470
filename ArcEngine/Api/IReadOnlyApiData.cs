/*
 * Read-only contract returning status, spots, recent spots, spotters and propagation data.
 */
namespace ArcEngine.Api;

internal interface IReadOnlyApiData
{
    ApiStatus Status();

    ApiSpots Spots(ApiSpotQuery query);

    ApiSpots RecentSpots(ApiSpotQuery query);

    ApiSpotters Spotters();

    ApiPropagation Propagation();
}

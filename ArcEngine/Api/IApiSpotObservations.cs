/*
 * Contract for paging spot observations by a query and a cursor string.
 */
namespace ArcEngine.Api;

internal interface IApiSpotObservations
{
    bool HasObservations { get; }

    ApiSpotObservations Observations(ApiSpotQuery query, string cursor);
}

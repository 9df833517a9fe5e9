/*
 * Contract for the ad-serving REST API; as AdServingApiClient implements it, the next-spot methods
 * return null for a blank response body.
 */
using DoohPlaybackService.Communication.Rest.AdServing.Models;

namespace DoohPlaybackService.Interfaces.Communication.Rest;

public interface IAdServingApiClient
{
    Task<GetNextSpotResponse> GetNextSpotAsync(int screenNr, CancellationToken ct = default);
    Task<GetNextSpotResponse> GetNextSpotWithLiveTagsAsync(int screenNr, IEnumerable<string> liveTags, CancellationToken ct = default);
    Task ReportSpotStartedAsync(ReportSpotStartedRequest spot, CancellationToken ct);
    Task ReportSpotEndedAsync(ReportSpotEndedRequest spot, CancellationToken ct);
}

/*
 * Contract for an ad-serving client that fetches the next spot for a screen and reports each
 * spot's start and end, using the record types rather than wire models.
 */
using DoohPlaybackService.DTOs.AdServing;

namespace DoohPlaybackService.Communication.Rest.AdServing;

public interface IAdServingClient : IDisposable
{
    public AdServingClientConfig? Config { get; }
    public Task<AdServingSpot?> GetNextSpot(AdServingScreenInfo screenInfo, CancellationToken cancellationToken = default);
    public Task ReportSpotStarted(AdServingSpot spot, CancellationToken cancellationToken = default);
    public Task ReportSpotEnded(AdServingSpot spot, AdServingSpotPlaybackResult spotPlaybackResult, CancellationToken cancellationToken = default);
}

/*
 * Contract for fetching a screen's next ad-serving spot from live tags and recognising ad-serving
 * SIs.
 */
using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic.AdServing;

public interface IAdServingSpotService
{
    Task<SpotInstance?> GetNextAdServingSpotAsync(int screenNr, IEnumerable<LiveTag> liveTags, CancellationToken ct);
    bool SpotIsAdServingSpot(int siId);
}

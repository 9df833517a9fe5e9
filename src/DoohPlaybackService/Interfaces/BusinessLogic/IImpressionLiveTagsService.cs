/*
 * Contract that calculates live tag spot impressions from read-only spot instances and active
 * player tags.
 */
using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface IImpressionLiveTagsService
{
    void CalculateLiveTagSpotImpressions(IReadOnlyCollection<DoohSpotInstance> spotInstances, IReadOnlyCollection<LiveTag> activePlayerLiveTags);
}

/*
 * Contract for holding ad-serving spots, looked up and dequeued by SI id.
 */
using DoohPlaybackService.DTOs.AdServing;

namespace DoohPlaybackService.Interfaces.BusinessLogic.AdServing;

public interface IAdServingSpotQueue
{
    void Add(AdServingSpot spot);
    AdServingSpot? GetStartedSpot(int siId);
    AdServingSpot? DequeueEndedSpot(int siId);
}

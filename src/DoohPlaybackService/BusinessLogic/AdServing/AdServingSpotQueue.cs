using DoohPlaybackService.DTOs.AdServing;
using DoohPlaybackService.Interfaces.BusinessLogic.AdServing;
using DoohPlaybackService.Utilities;

namespace DoohPlaybackService.BusinessLogic.AdServing;

/// <summary>
/// Thread-safe two-stage store of ad serving spots keyed by SI-ID. Add puts a spot into the planned
/// list, GetStartedSpot moves it to the started list, and DequeueEndedSpot removes it from there.
/// Spots leave the lists only through these two moves. Every operation holds the same lock, and
/// copies are taken on the way in and out, so callers never hold a reference to a stored entry.
/// </summary>
public class AdServingSpotQueue : IAdServingSpotQueue
{
    /// <summary>
    /// Static, so this one lock is shared by every instance of the queue even though each instance
    /// has its own lists.
    /// </summary>
    private static readonly object Lock = new();

    private readonly List<AdServingSpot> spotsToBePlayed = new();
    private readonly List<AdServingSpot> startedSpots = new();

    private readonly ILogger<AdServingSpotQueue> logger;

    public AdServingSpotQueue(ILogger<AdServingSpotQueue> logger)
    {
        this.logger = logger;
    }

    public void Add(AdServingSpot spot)
    {
        lock (Lock)
        {
            // Copy in order to protect queue entry from changes
            spotsToBePlayed.Add(spot.DeepCopy());
        }
    }

    public AdServingSpot? GetStartedSpot(int siId)
    {
        lock (Lock)
        {
            logger.LogDebug(
                "Numbers of spots in ad serving spot queues before updating spot started update: spotsToBePlayed <{SpotsToBePlayedCount}>, startedSpots <{StartedSpotsCount}>.",
                spotsToBePlayed.Count, startedSpots.Count);

            // Search spot
            var spot = spotsToBePlayed.FirstOrDefault(x => x.SpotInstanceId == siId);
            if (spot == null)
            {
                return null;
            }

            // Move spot from spotsToBePlayed to startedSpots queue
            spotsToBePlayed.Remove(spot);

            // Copy in order to protect queue entry from changes
            startedSpots.Add(spot.DeepCopy());

            logger.LogDebug(
                "Numbers of spots in ad serving spot queues after updating spot started update: spotsToBePlayed <{SpotsToBePlayedCount}>, startedSpots <{StartedSpotsCount}>.",
                spotsToBePlayed.Count, startedSpots.Count);

            // Return spot
            return spot.DeepCopy();
        }
    }

    public AdServingSpot? DequeueEndedSpot(int siId)
    {
        lock (Lock)
        {
            logger.LogDebug("Numbers of spots in ad serving startedSpots queue before dequeuing: <{StartedSpotsCount}>.", startedSpots.Count);

            // Search spot
            var spot = startedSpots.FirstOrDefault(x => x.SpotInstanceId == siId);
            if (spot == null)
            {
                return null;
            }

            // Remove spot from queue
            startedSpots.Remove(spot);

            logger.LogDebug("Numbers of spots in ad serving startedSpots queue after dequeuing: <{StartedSpotsCount}>.", startedSpots.Count);

            // Return spot
            return spot.DeepCopy();
        }
    }
}

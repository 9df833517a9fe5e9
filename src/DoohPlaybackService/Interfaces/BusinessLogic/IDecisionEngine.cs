/*
 * Contract that picks a screen split's next spot from queued and available spot instances,
 * returning the possibly null chosen spot together with a list of possible spots.
 */
using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface IDecisionEngine
{
    (DoohSpotInstance? NextSpot, List<DoohSpotInstance> NextPossibleSpots) CalculateNextSpot(List<DoohSiListForScreen> queue,
        List<DoohSpotInstance> spotInstances, int screenNr, int splitNr, List<SiPlaybackInScreenSplit> siLastPlaybackList, List<LiveTag> activePlayerLiveTags,
        List<string> siIdsToIgnoreAtLiveTagTimeoutCheck, int currentSiId);
}

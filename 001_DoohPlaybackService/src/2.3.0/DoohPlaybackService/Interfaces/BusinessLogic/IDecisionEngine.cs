using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface IDecisionEngine
{
    (DoohSpotInstance determinedSpotInstance, List<DoohSpotInstance> liveTagSpotInstances) CalculateNextSpot(List<DoohSiListForScreen> queue,
        List<DoohSpotInstance> spotInstances, int screenNr, int splitNr, List<SiPlaybackInScreenSplit> siLastPlaybackList, List<LiveTag> activePlayerLiveTags,
        List<string> siIdsToIgnoreAtLiveTagTimeoutCheck, int currentSiId);
}

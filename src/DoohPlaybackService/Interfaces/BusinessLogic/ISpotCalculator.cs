/*
 * Contract that calculates a screen split's next spot from the current SI-ID, the playback history
 * and the active live tags; the recalculation variant also returns a success flag with its result.
 */
using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface ISpotCalculator
{
    SpotInstanceCalculationResult GetNextSpot(int screenNr, int splitNr, int currentSiId, int siIdToBePlayed,
        List<SiPlaybackInScreenSplit> siLastPlaybackList, List<LiveTag> activePlayerLiveTags);

    (bool recalculationSuccess, SpotInstanceCalculationResult result) RecalculateNextSpot(int screenNr, int splitNr, List<LiveTag> liveTags,
        List<SiPlaybackInScreenSplit> siLastPlaybackList, int currentSiId);
}

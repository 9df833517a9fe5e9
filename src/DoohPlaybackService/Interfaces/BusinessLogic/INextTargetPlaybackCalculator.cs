/*
 * Contract that sets a spot instance's next target playback in place from timing, percentage,
 * fallback length and deactivation inputs.
 */
using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface INextTargetPlaybackCalculator
{
    void SetNextTargetPlayback(DoohSpotInstance si, DateTime? lastTargetPlayback, OperationTime op, int bufferPercentage, double airTimeRatioPercentage,
        int fallbackSpotLengthSec, double randomizedStartingFactor, DateTimeFromTo deactivatedDateTimeRange);
}

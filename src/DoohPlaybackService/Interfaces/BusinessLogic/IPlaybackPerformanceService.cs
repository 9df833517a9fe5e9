/*
 * Contract that rates a spot instance's playback performance and separately checks it for
 * over-performance.
 */
using DoohPlaybackService.DTOs;

namespace DoohPlaybackService.Interfaces.BusinessLogic;

public interface IPlaybackPerformanceService
{
    PlaybackPerformanceResult RatePerformance(DoohSpotInstance spotInstance);
    bool IsOverPerformance(DoohSpotInstance spotInstance);
}

/*
 * Per-split flags for a calculated spot; AllowSpotUpdates is true only when a spot was calculated
 * and no end-soon notice was received.
 */
using DoohPlaybackService.DTOs.BaseClasses;

namespace DoohPlaybackService.DTOs;

public class CalculationStateOfScreenSplit : ObjectInScreenSplit
{
    public bool CalculatedSpot { get; set; }

    public bool ReceivedSpotWillEndSoon { get; set; }

    public bool AllowSpotUpdates => CalculatedSpot && !ReceivedSpotWillEndSoon;
}

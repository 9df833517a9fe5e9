/*
 * Collects playback counts for one spot instance type: the target, expected, actual and remaining
 * plays, plus the last calculated target time. ToString lists the four counts, while GetText gives
 * a short label built from the actual and expected counts.
 */
using DoohPlaybackService.Enums;
using System;

namespace DoohPlaybackService.DTOs;

public sealed class PlaybackPerformanceResult
{
    public PlaybackPerformanceResult(DoohSiType doohSiType)
    {
        DoohSiType = doohSiType;
    }

    public DoohSiType DoohSiType { get; set; }

    public int TargetPlayTimes { get; set; }
    
    public int ExpectedPlayTimes { get; set; }

    public int ActualPlayTimes { get; set; }

    public int PlayTimesLeft { get; set; }

    public DateTime? LastCalculatedTargetPlayback { get; set; }

    public override string ToString()
    {
        return $"{nameof(TargetPlayTimes)}: {TargetPlayTimes}, {nameof(ExpectedPlayTimes)}: {ExpectedPlayTimes}, {nameof(ActualPlayTimes)}: {ActualPlayTimes}, {nameof(PlayTimesLeft)}: {PlayTimesLeft}";
    }
    
    public string GetText()
    {
        // Only Simple spots get a label, so 3 actual plays of 5 expected give "3/5"; every other
        // type yields an empty string.
        switch (DoohSiType)
        {
            case DoohSiType.Simple:
            {
                return $"{ActualPlayTimes}/{ExpectedPlayTimes}";
            }

            default:
            {
                return string.Empty;
            }
        }
    }
}

/*
 * V2 spot instance: duration in seconds, string-keyed daily targets, target seconds and
 * percentage, conflict tags and priority; collections start empty instead of null.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.V2;

public class UdcSpotInstance
{
    public int SiId { get; set; }
    
    public int DurationSec { get; set; } = 0;

    public Dictionary<string, int> TargetPlaytimesPerDay { get; set; } = new();
    
    public int TargetPlaytimesSec { get; set; }

    public double TargetPlaytimesPercent { get; set; }

    public List<int> ConflictTagIds { get; set; } = new();

    public int DoohPriority { get; set; }
}

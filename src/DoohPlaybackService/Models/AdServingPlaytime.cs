/*
 * Entity for one played ad-serving spot on a screen, with its time span, measured seconds and
 * whether it counts as played.
 */
using System;

namespace DoohPlaybackService.Models;

public class AdServingPlaytime
{
    public long     Id               { get; set; }
    public int      SpotId           { get; set; }
    public int      SpotInstanceId   { get; set; }
    public int      ScreenNumber     { get; set; }
    public DateTime StartingTime     { get; set; }
    public DateTime FinishTime       { get; set; }
    public double   PlaytimeSeconds  { get; set; }
    public bool     CountsAsPlayed   { get; set; }
}

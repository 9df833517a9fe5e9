/*
 * Persisted record of one spot instance play, with its time span, daily play counters and the
 * flags CountsAsPlayed, IsFillUp and SentToServer.
 */
using System;
using DoohPlaybackService.DTOs.Reporting;

namespace DoohPlaybackService.Models;

public class SiPlaytime
{
    public long     Id                  { get; set; }
    public int      SpotId              { get; set; }
    public int      SpotInstanceId      { get; set; }
    public int      ScreenNumber        { get; set; }
    public DateTime StartingTime        { get; set; }
    public DateTime FinishTime          { get; set; }
    public double   PlaytimeSeconds     { get; set; }
    public short    DateId              { get; set; }
    public int      AcutalPlaytimes     { get; set; }
    public int      TargetPlaytimes     { get; set; }
    public int      FillUpPlaytimes     { get; set; }
    public bool     IsFillUp            { get; set; }
    public bool     CountsAsPlayed      { get; set; }
    public bool     SentToServer        { get; set; }

    /// <summary>
    /// Copies only the identifiers, DateId and the three counters into the reporting DTO. Times,
    /// seconds and flags are left out. AcutalPlaytimes feeds ActualPlaytimes.
    /// </summary>
    public GenericReportingSiPlaytime ToGenericReportingSiPlaytime()
        => new()
        {
            SpotId              = SpotId,
            SpotInstanceId      = SpotInstanceId,
            ScreenNumber        = ScreenNumber,
            DateId              = DateId,
            ActualPlaytimes     = AcutalPlaytimes,
            TargetPlaytimes     = TargetPlaytimes,
            FillUpPlaytimes     = FillUpPlaytimes
        };
}

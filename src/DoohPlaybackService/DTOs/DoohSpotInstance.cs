/*
 * Wraps a spot instance with the data used to schedule it: daily targets and play counts, next and
 * last target times, validity windows, priorities, conflict tags, splits and live tags. DoohSiType
 * and LiveTagsImpressionsPriority are not stored. Both are recomputed on every read, the first by
 * an extension method and the second from ActiveLiveTagsImpressionsInfos.
 */
using DoohPlaybackService.Enums;
using DoohPlaybackService.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoohPlaybackService.DTOs;

public class DoohSpotInstance
{
    public SpotInstance? SI { get; set; }

    public int TargetPlaytimesPerDay { get; set; }

    public int TargetPlaytimesToday { get; set; }

    public int PlaytimesToday { get; set; }

    public DoohSiType DoohSiType => this.GetDoohSiType();

    public DateTime? NextTargetPlayback { get; set; }

    public DateTime? LastCalculatedTargetPlayback { get; set; }

    public TimeSpan? InitiallyCalculatedInterval { get; set; }

    public int FrequencyIntervalSec { get; set; }

    public double ShareOfVoicePercentage { get; set; }

    public ValidityRange? Validity { get; set; }

    public byte ValidWeekdays { get; set; }

    public TimeSpan? ValidFromTime { get; set; }

    public TimeSpan? ValidToTime { get; set; }

    public int Priority { get; set; }

    public List<int>? ConflictTagIds { get; set; }

    public int DoohPriority { get; set; }

    public List<int>? Splits { get; set; }

    public List<LiveTag>? LiveTags { get; set; }

    public CalculationPriority CalculationPriority { get; set; }

    public int CoolDownPeriodMs { get; set; }

    public double RandomValue { get; set; }

    public int LiveTagsImpressionsPriority => GetLiveTagsImpressionsPriority();

    public List<LiveTagsImpressionsInfo>? ActiveLiveTagsImpressionsInfos { get; set; }

    public bool IsLiveTagSpot()
    {
        return LiveTags != null && LiveTags.Count > 0;
    }

    /// <summary>
    /// Returns the summed impressions of the active live-tag infos, or 0 for a null or empty list,
    /// a negative total or an overflow.
    /// </summary>
    private int GetLiveTagsImpressionsPriority()
    {
        if (ActiveLiveTagsImpressionsInfos is null || ActiveLiveTagsImpressionsInfos.Count == 0)
        {
            return 0;
        }

        try
        {
            // Sum skips null impressions, so 5, null and 7 give 12; int summation is checked and
            // throws OverflowException past int.MaxValue.
            var sum = ActiveLiveTagsImpressionsInfos.Sum(x => x.Impressions);
            if (sum is null || sum < 0)
            {
                return 0;
            }

            return sum.Value;
        }
        catch (OverflowException)
        {
            return 0;
        }
    }

    /// <summary>
    /// One active live-tag match; its text fields default to empty strings and Impressions may be
    /// null.
    /// </summary>
    public class LiveTagsImpressionsInfo
    {
        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public string Segment { get; set; } = string.Empty;

        public int? Impressions { get; set; }
    }
}

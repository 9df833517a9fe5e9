/*
 * Extension methods that classify a DOOH spot instance and derive its scheduling figures for the
 * current day. The type is chosen by precedence over its frequency, share-of-voice and live-tag
 * settings. The day's start and end times come from the spot's own validity, then are narrowed by
 * the operation time and by a deactivation range that starts or ends today. Target and remaining
 * play counts add an integer buffer percentage. Other methods turn the instance into a calculation
 * result or a playout interval in seconds.
 */
using System;
using DoohPlaybackService.DTOs;
using System.Linq;
using DoohPlaybackService.Enums;
using DoohPlaybackService.Models;
using DoohPlaybackService.Utilities;
using DoohPlaybackService.Interfaces.Services;

namespace DoohPlaybackService.Extensions
{
    public static class DoohSpotInstanceExtensions
    {
        /// <summary>
        /// Precedence runs frequency, then share of voice, then live tags, then simple. A spot with
        /// a 300-second interval and 20% share of voice is GuaranteedFrequency.
        /// </summary>
        public static DoohSiType GetDoohSiType(this DoohSpotInstance si)
        {
            if (si.FrequencyIntervalSec > 0)
            {
                return DoohSiType.GuaranteedFrequency;
            }
            if (si.ShareOfVoicePercentage > 0)
            {
                return DoohSiType.ShareOfVoice;
            }
            if (si.LiveTags != null && si.LiveTags.Count > 0)
            {
                return DoohSiType.LiveTag;
            }
            return DoohSiType.Simple;
        }

        public static TimeSpan? GetSiValidToTime(this DoohSpotInstance si, OperationTime op, DateTimeFromTo deactivationDateTimeRange, DateTime now)
        {
            // A ValidToDateTime falling on today's date wins only when it is earlier than
            // ValidToTime. The lifted comparison is false when ValidToTime is null, so the result
            // then stays null.
            TimeSpan? siValidToTime = (si.Validity.ValidToDateTime?.Date == now.Date &&
                si.Validity.ValidToDateTime?.TimeOfDay < si.Validity.ValidToTime
                ? si.Validity.ValidToDateTime?.TimeOfDay
                : null) ?? si.Validity.ValidToTime;

            // The negated comparison is also true when siValidToTime is null, so a missing end
            // takes op.To, and a later end is clamped down to it. ValidToTime 22:00 with op.To
            // 20:00 gives 20:00.
            if (!(op is null) && op.To != null && !(siValidToTime < op.To))
            {
                siValidToTime = op.To;
            }

            // Only a deactivation that ends today applies, and the earlier of the two times is
            // kept. Continuing the example, a deactivation end of 18:30 today gives 18:30.
            if (deactivationDateTimeRange.To != null && deactivationDateTimeRange.To.Value.Date == now.Date)
            {
                if (siValidToTime == null)
                {
                    siValidToTime = deactivationDateTimeRange.To.Value.TimeOfDay;
                }
                else
                {
                    siValidToTime = siValidToTime < deactivationDateTimeRange.To.Value.TimeOfDay
                        ? siValidToTime
                        : deactivationDateTimeRange.To.Value.TimeOfDay;
                }
            }
            return siValidToTime;
        }

        /// <summary>
        /// Mirror of GetSiValidToTime that keeps the latest start instead of the earliest end. A
        /// null start becomes op.From, or the deactivation start when that range begins today.
        /// </summary>
        public static TimeSpan? GetSiValidFromTime(this DoohSpotInstance si, OperationTime op, DateTimeFromTo doohDeactivationDateTimeRange, DateTime now)
        {
            TimeSpan? siValidFromTime = (si.Validity.ValidFromDateTime?.Date == now.Date &&
                si.Validity.ValidFromDateTime?.TimeOfDay > si.Validity.ValidFromTime
                ? si.Validity.ValidFromDateTime?.TimeOfDay
                : null) ?? si.Validity.ValidFromTime;

            if (!(op is null) && op.From != null && !(siValidFromTime > op.From))
            {
                siValidFromTime = op.From;
            }

            if (doohDeactivationDateTimeRange.From != null && doohDeactivationDateTimeRange.From.Value.Date == now.Date)
            {
                if (siValidFromTime == null)
                {
                    siValidFromTime = doohDeactivationDateTimeRange.From.Value.TimeOfDay;
                }
                else
                {
                    siValidFromTime = siValidFromTime > doohDeactivationDateTimeRange.From.Value.TimeOfDay
                        ? siValidFromTime
                        : doohDeactivationDateTimeRange.From.Value.TimeOfDay;
                }
            }
            return siValidFromTime;
        }

        public static int GetTargetPlayTimes(this DoohSpotInstance si, int bufferPercentage)
        {
            // Integer arithmetic truncates the buffer. For a target of 10 and a 15% buffer, 10 *
            // 15 / 100 = 1, giving 11.
            return si.TargetPlaytimesPerDay + si.TargetPlaytimesPerDay * bufferPercentage / 100;
        }

        public static int GetPlaytimesLeftToday(this DoohSpotInstance si, DateTime? lastTargetPlayback, int bufferPercentage)
        {
            int targetPlayTimes = si.GetTargetPlayTimes(bufferPercentage);
            // The result is not floored at zero, so it goes negative once PlaytimesToday exceeds
            // the buffered target.
            int playTimesLeftToday = targetPlayTimes - si.PlaytimesToday;
            if (lastTargetPlayback.HasValue)
            {
                // One more play is counted as used whenever a last target playback is supplied.
                // Target 11, played 4, with a last playback gives 6.
                playTimesLeftToday--;
            }
            return playTimesLeftToday;
        }

        /// <summary>
        /// Returns null for a null instance. Recommendations stay null when there are no active
        /// live-tag infos.
        /// </summary>
        public static SpotInstanceCalculationResult ToSpotInstanceCalculationResult(this DoohSpotInstance spotInstance, bool isFillUp = false)
        {
            if (spotInstance == null)
            {
                return null;
            }
            return new SpotInstanceCalculationResult
            {
                SpotInstance = spotInstance.SI,
                IsFillUp = isFillUp,
                Recommendations = spotInstance.ActiveLiveTagsImpressionsInfos
                    ?.Select(x => new SpotInstanceCalculationResultRecommendation
                    {
                        Segment = x.Segment,
                        Impressions = x.Impressions
                    }).ToList()
            };
        }

        public static int GetPlayoutIntervalSeconds(this DoohSpotInstance spotInstance)
        {
            // Null and live-tag spots get 0. A fixed frequency interval wins over the initially
            // calculated interval, whose seconds Convert.ToInt32 rounds to the nearest integer.
            return spotInstance is null || spotInstance.IsLiveTagSpot()
                ? 0
                : spotInstance.FrequencyIntervalSec > 0
                    ? spotInstance.FrequencyIntervalSec
                    : Convert.ToInt32(spotInstance.InitiallyCalculatedInterval?.TotalSeconds ?? 0);
        }
    }
}

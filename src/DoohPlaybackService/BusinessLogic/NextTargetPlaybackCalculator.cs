using Microsoft.Extensions.Logging;
using System;
using DoohPlaybackService.DTOs;
using System.Diagnostics.CodeAnalysis;
using DoohPlaybackService.Enums;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.Utilities;

namespace DoohPlaybackService.BusinessLogic
{
    /// <summary>
    /// Keeps the inputs of the latest SetNextTargetPlayback call in private properties that every
    /// step reads, so one instance must not serve overlapping calls.
    /// </summary>
    public class NextTargetPlaybackCalculator : INextTargetPlaybackCalculator
    {
        private readonly ILogger<NextTargetPlaybackCalculator> logger;
        private readonly ITools tools;

        public NextTargetPlaybackCalculator(
            ILogger<NextTargetPlaybackCalculator> logger,
            ITools tools)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
        }

        private DoohSpotInstance Si { get; set; }
        private DateTime? LastTargetPlayback { get; set; }
        private OperationTime Op { get; set; }
        private int BufferPercentage { get; set; }
        private double AirTimeRatioPercentage { get; set; }
        private int FallbackSpotLengthSec { get; set; }
        private double RandomizedStartingFactor { get; set; }
        private DateTimeFromTo DeactivatedDateTimeRange { get; set; }
        private DateTime? StartTime { get; set; }
        private DateTime? ReferenceTime { get; set; }

        public void SetNextTargetPlayback(
            DoohSpotInstance si,
            DateTime? lastTargetPlayback,
            OperationTime op,
            int bufferPercentage,
            double airTimeRatioPercentage,
            int fallbackSpotLengthSec,
            double randomizedStartingFactor,
            DateTimeFromTo deactivatedDateTimeRange)
        {
            Si = si;
            LastTargetPlayback = lastTargetPlayback;
            Op = op;
            BufferPercentage = bufferPercentage;
            AirTimeRatioPercentage = airTimeRatioPercentage;
            FallbackSpotLengthSec = fallbackSpotLengthSec;
            RandomizedStartingFactor = randomizedStartingFactor;
            DeactivatedDateTimeRange = deactivatedDateTimeRange;

            // Each branch writes Si.NextTargetPlayback, or null when no playback should be
            // planned. An unknown type throws.
            switch (Si.DoohSiType)
            {
                case DoohSiType.Simple:
                    SetNextTargetPlaybackForPlaybackDoohSi(BufferPercentage);
                    break;

                case DoohSiType.LiveTag:
                    SetNextTargetPlaybackForLiveTagDoohSi(BufferPercentage);
                    break;

                case DoohSiType.GuaranteedFrequency:
                    SetNextTargetPlaybackForGuaranteedFrequencyDoohSi();
                    break;

                case DoohSiType.ShareOfVoice:
                    SetNextTargetPlaybackForShareOfVoiceDoohSi();
                    break;

                default:
                    throw new Exception("SI <" + Si.SI.SpotInstanceID + "> has unsupported DOOH type.");
            }
        }

        /// <summary>
        /// This method sets the next target playback datetime for a simple DoohSpotInstance and is also used by
        /// <see cref="SetNextTargetPlaybackForShareOfVoiceDoohSi"/>.
        /// </summary>
        /// <param name="bufferPercentage">The percentage of additional playbacks intended for this spot to ensure it is
        /// at least as often played back as it is booked for.</param>
        private void SetNextTargetPlaybackForPlaybackDoohSi(
            int bufferPercentage)
        {
            Si.TargetPlaytimesToday = Si.GetTargetPlayTimes(bufferPercentage);

            var playsLeftToday = Si.TargetPlaytimesToday - Si.PlaytimesToday;

            if (playsLeftToday <= 0)
            {
                logger.LogDebug("Playtimes for SI <{SpotInstanceId}> already exceeded target number. ({PlaytimesToday}/{TargetPlaytimesToday})",
                    Si.SI.SpotInstanceID,
                    Si.PlaytimesToday,
                    Si.TargetPlaytimesToday);
                Si.NextTargetPlayback = null;
                return;
            }

            // The share-of-voice path has already run GetSiHelperTimes before computing its target
            // count, so it is not repeated here.
            if (Si.GetDoohSiType() != DoohSiType.ShareOfVoice)
            {
                var getNextTargetPlaybackSuccess = GetSiHelperTimes();

                if (!getNextTargetPlaybackSuccess)
                {
                    Si.NextTargetPlayback = null;
                    return;
                }
            }

            // Needs ValidToTime and ReferenceTime from GetSiHelperTimes. Both are compared as
            // times of day, e.g. valid to 20:00 and reference 14:00 leave 6h.
            var validTimeUntilEndOfValidity = Si.ValidToTime!.Value - ReferenceTime!.Value.TimeOfDay;

            // playsLeftToday is at least 1 here, so this cannot divide by zero. With 6h left and 3
            // plays left the interval is 2h.
            var playbackInterval = validTimeUntilEndOfValidity / playsLeftToday;

            if (LastTargetPlayback == null)
            {
                // On the first plan the interval is scaled by the factor times a random value in
                // [0, 1). With a 2h interval and a factor of 0.5, the first play falls somewhere
                // in the first hour.
                playbackInterval *= RandomizedStartingFactor * new Random().NextDouble();

                Si.InitiallyCalculatedInterval = playbackInterval;
            }

            // This is negative when the reference time of day is already past ValidToTime.
            if (playbackInterval < TimeSpan.Zero)
            {
                logger.LogWarning(
                    "Calculated interval <{Interval}> is negative. LastTargetPlayback will be reset.",
                    playbackInterval);

                Si.NextTargetPlayback = null;
                return;
            }

            var nextTargetPlayback = ReferenceTime + playbackInterval;

            SetNextTargetPlaybackIfValid(nextTargetPlayback);

            // Logs the computed value even when SetNextTargetPlaybackIfValid has just set it to
            // null.
            logger.LogInformation(
                "NextTargetPlayback for SI <{Id}> is <{NextTargetPlayback}>, reference time: <{ReferenceTimes}>, last target playback: <{LastTargetPlayback}>.",
                Si.SI.SpotInstanceID,
                nextTargetPlayback,
                ReferenceTime,
                LastTargetPlayback);
        }

        /// <summary>
        /// Sets ValidToTime and ValidFromTime properties for a DoohSpotInstance as well as the start and reference time.
        /// </summary>
        private bool GetSiHelperTimes()
        {
            // One clock reading is used for every check below, so all of them agree on the same
            // instant.
            var now = tools.DateTimeNow();

            Si.ValidToTime = Si.GetSiValidToTime(Op, DeactivatedDateTimeRange, now);

            // && binds tighter than ||, so the second condition is the null check together with
            // the date comparison. It fails when today's window has closed or the validity date
            // has passed.
            if ((Si.ValidToTime != null && Si.ValidToTime < now.TimeOfDay)
                || Si.Validity.ValidToDateTime != null && Si.Validity.ValidToDateTime < now)
            {
                logger.LogDebug(
                    "Validity (valid to dateTime <{SiValidityValidToDateTime}>, valid to time <{SiValidityValidToTime}> -> <{ValidToTime}>) for SI <{SpotInstanceId}> is exceeded. No next target playback calculated for this SI.",
                    Si.Validity.ValidToDateTime,
                    Si.Validity.ValidToTime,
                    Si.ValidToTime,
                    Si.SI.SpotInstanceID);

                // On false, StartTime and ReferenceTime keep the values of an earlier call.
                // Callers return before reading them.
                return false;
            }

            // Only dates are compared, so an SI whose validity starts later today passes. Its time
            // of day is handled by ValidFromTime.
            var validFromDateTime = Si.Validity.ValidFromDateTime?.Date;

            if (validFromDateTime > now.Date)
            {
                logger.LogDebug(
                    "Validity of SI <{SpotInstanceId}> (valid from date <{SiValidityValidFromDateTime}>) is in the future. No next target playback calculated for this SI.",
                    Si.SI.SpotInstanceID,
                    Si.Validity.ValidFromDateTime);

                return false;
            }

            // Must be set before GetReferenceTime, which throws when ValidFromTime is null.
            Si.ValidFromTime = Si.GetSiValidFromTime(Op, DeactivatedDateTimeRange, now);

            // Starts at today's window opening if that is still ahead, otherwise at now.
            StartTime = Si.ValidFromTime > now.TimeOfDay
                ? (now.Date + Si.ValidFromTime)
                : now;

            ReferenceTime = GetReferenceTime();

            return true;
        }

        /// <summary>
        /// Sets the nextTargetPlayback if the nextTargetPlayback is within the valid timespan.
        /// </summary>
        private void SetNextTargetPlaybackIfValid(DateTime? nextTargetPlayback)
        {
            // Only the time of day is compared and the date part is ignored. A null argument falls
            // through to the last branch and stores null.
            if (nextTargetPlayback.HasValue
                && Si.ValidToTime.HasValue
                && nextTargetPlayback.Value.TimeOfDay > Si.ValidToTime.Value)
            {
                logger.LogWarning(
                    "Next target playback of {NextTargetPlayback} is greater than allowed playback time of {ValidToTime}",
                    nextTargetPlayback,
                    Si.ValidToTime);
                Si.NextTargetPlayback = null;
            }
            else if (nextTargetPlayback.HasValue && Si.ValidFromTime.HasValue && nextTargetPlayback.Value.TimeOfDay < Si.ValidFromTime.Value)
            {
                logger.LogWarning(
                    "Next target playback of {NextTargetPlayback} is smaller than allowed playback time of {ValidFromTime}",
                    nextTargetPlayback,
                    Si.ValidFromTime);
                Si.NextTargetPlayback = null;
            }
            else
            {
                Si.NextTargetPlayback = nextTargetPlayback;
            }
        }

        /// <summary>
        /// This method sets the next target playback datetime for any DoohSpotInstance , which has been identified to be a DOOH
        /// Live Tag instance.
        /// </summary>
        /// <param name="bufferPercentage">The percentage of additional playbacks intended for this spot to ensure it is
        /// at least as often played back as it is booked for.</param>
        private void SetNextTargetPlaybackForLiveTagDoohSi(
            int bufferPercentage)
        {
            Si.TargetPlaytimesToday = Si.GetTargetPlayTimes(bufferPercentage);

            // The result is ignored. The call is made only for the ValidFromTime and ValidToTime
            // it sets. Live tag SIs never get a planned playback here.
            GetSiHelperTimes();

            Si.NextTargetPlayback = null;
        }

        /// <summary>
        /// This method sets the next target playback datetime for any DoohSpotInstance as as <see cref="GetReferenceTime"/>
        /// + <see cref="DoohSpotInstance.FrequencyIntervalSec"/>,
        /// </summary>
        private void SetNextTargetPlaybackForGuaranteedFrequencyDoohSi()
        {
            var success = GetSiHelperTimes();

            if (!success)
            {
                Si.NextTargetPlayback = null;
                return;
            }

            var interval = TimeSpan.FromSeconds(Si.FrequencyIntervalSec);

            // Case: new SI, never played back before. Start playback immediately or within first half the interval.
            if (LastTargetPlayback == null)
            {
                interval /= 2;
            }

            // When the reference lies in the future, the window has not opened yet, so playback is
            // planned at its opening without adding the interval. Example: FrequencyIntervalSec
            // 600 and last target 10:00 give 10:10.
            var nextTargetPlayback = ReferenceTime.HasValue && ReferenceTime.Value > tools.DateTimeNow()
                ? ReferenceTime
                : ReferenceTime + interval;

            SetNextTargetPlaybackIfValid(nextTargetPlayback);

            logger.LogInformation(
                "NextTargetPlayback for SI <{Id}> is <{NextTargetPlayback}>, reference time: <{ReferenceTimes}>, last target playback: <{LastTargetPlayback}>.",
                Si.SI.SpotInstanceID,
                nextTargetPlayback,
                ReferenceTime,
                LastTargetPlayback);
        }

        /// <summary>
        /// Sets TargetPlaytimesPerDay and NextTargetPlayback datetime for a DoohSpotInstance, which is identified to be a DOOH Share Of Voice
        /// spot. This method calls <see cref="CalculateTargetPlaybacksForSoVSi"/> to calculate the TargetPlaytimesPerDay and then delegates
        /// to <see cref="SetNextTargetPlaybackForPlaybackDoohSi"/> to actually calculate the NextTargetPlayback value.
        /// </summary>
        private void SetNextTargetPlaybackForShareOfVoiceDoohSi()
        {
            // Runs first because CalculateTargetPlaybacksForSoVSi reads the ValidFromTime and
            // ValidToTime set here.
            var getNextTargetPlaybackSuccess = GetSiHelperTimes();

            if (!getNextTargetPlaybackSuccess)
            {
                Si.NextTargetPlayback = null;
                return;
            }

            Si.TargetPlaytimesPerDay = CalculateTargetPlaybacksForSoVSi();

            // A buffer of 0 adds no extra plays on top of the share-of-voice count.
            SetNextTargetPlaybackForPlaybackDoohSi(0);
        }

        /// <summary>
        /// Calculates the minimum number of playtimes per day required to satisfy the configured share of voice.
        /// This method calculates the number of playtimes for a DoohSpotInstance, which has been identified to be a Share of Voice
        /// spot in the worst case, assuming that all playtimes are long as possible (<see cref="DoohSpotInstance.Duration"/>, fallback: <see cref="Config.DoohPlaybackService.FallbackSpotLengthSec"/>)
        /// and the spot occupies the configured maximum share of time that the spot is allowed to occupy (<see cref="DoohSpotInstance.ShareOfVoicePercentage"/>).
        /// 
        /// Example: Day duration [24h = 86400sec] * AirTime [50%] * Sov [10%] = 4320sec guaranteed airTime per day.
        /// Spot Instance duration [10sec] -> Target Plays Per Day = 432.
        /// If duration is null/0 -> we use <see cref="FallbackSpotLengthSec"/>.
        /// </summary>
        private int CalculateTargetPlaybacksForSoVSi()
        {
            // A missing bound widens the window to the whole day, 00:00 to 23:59:59.
            var nullableValidFromTime = Si.ValidFromTime ?? new TimeSpan(0, 0, 0, 0);
            var nullableValidToTime = Si.ValidToTime ?? new TimeSpan(0, 23, 59, 59);
            var durationInSeconds = (nullableValidToTime - nullableValidFromTime).TotalSeconds;
            // Example: a window from 08:00 to 20:00 is 43200s. With 50% air time and 10% share of
            // voice this gives 2160s, and a 15s spot then gives 144 plays.
            var timeForAllSoV = durationInSeconds / 100 * AirTimeRatioPercentage / 100 * Si.ShareOfVoicePercentage;

            // A duration of zero or less uses the configured fallback length.
            var spotLengthSec = Si.SI.Duration > 0 ? Si.SI.Duration : FallbackSpotLengthSec;

            // Stops a division by zero, which would produce an infinite or NaN count.
            if (spotLengthSec <= 0)
            {
                throw new Exception("FallbackSpotLengthSec must be greater than 0! Please check the config.ini file of the player addon.");
            }

            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return Convert.ToInt32(Math.Round(timeForAllSoV / spotLengthSec));
        }

        // Returns the LastTargetPlayback or the Start-Time if the last target playback is missing, before the valid from time or from a previous day.
        private DateTime? GetReferenceTime()
        {
            if (Si.ValidFromTime == null)
            {
                throw new ArgumentNullException(nameof(Si.ValidFromTime));
            }

            if (LastTargetPlayback == null)
            {
                logger.LogDebug(
                    "SI <{SpotInstanceId}> last target playback is {LastTargetPlayback}. The reference time is set to start time of {StartTime}.",
                    Si.SI.SpotInstanceID,
                    LastTargetPlayback,
                    StartTime);

                return StartTime;
            }

            if (LastTargetPlayback.Value.TimeOfDay < Si.ValidFromTime.Value)
            {
                logger.LogDebug(
                    "SI <{SpotInstanceId}> last target playback time {LastTargetPlaybackTime} is before the valid from time {ValidFromTime}. The reference time is set to start time of {StartTime}.",
                    Si.SI.SpotInstanceID,
                    LastTargetPlayback.Value.TimeOfDay,
                    Si.ValidFromTime.Value,
                    StartTime);

                return StartTime;
            }

            // Compares against today's midnight, so any last target from an earlier day restarts
            // at StartTime.
            if (LastTargetPlayback.Value < tools.DateTimeNow().Date)
            {
                logger.LogDebug(
                    "SI <{SpotInstanceId}> last target playback time {LastTargetPlaybackTime} is from yesterday. The reference time is set to start time of {StartTime}.",
                    Si.SI.SpotInstanceID,
                    LastTargetPlayback.Value.TimeOfDay,
                    StartTime);

                return StartTime;
            }

            logger.LogDebug(
                "SI <{SpotInstanceId}> reference time is set to the last target playback of {LastTargetPlayback}.",
                Si.SI.SpotInstanceID,
                LastTargetPlayback);

            // Later intervals count from the last planned target, not from an actual playback.
            return LastTargetPlayback;
        }
    }
}

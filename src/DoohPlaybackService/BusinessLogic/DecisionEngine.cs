/*
 * Picks the next DOOH spot instance to play on one screen split and returns the other candidates
 * with it. CalculateNextSpot takes the screen's queued entries and keeps those whose calculated
 * twin, matched by ID, still has plays left and either has a target time or is a live tag spot off
 * cooldown. It hands them to the impressions service, then narrows them by validity window,
 * weekday, holiday and live tag checks. Values from the calculated instances are copied onto the
 * survivors before they are ranked, so the ranking sees those values. The first ranked entry that
 * is not over-performing and is due, or is a live tag spot, is returned. The log helpers only
 * write diagnostics and catch their own errors.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Enums;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.Utilities;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DoohPlaybackService.BusinessLogic
{
	/// <summary>
	/// Defines the <see cref="DecisionEngine" />.
	/// </summary>
	public class DecisionEngine : IDecisionEngine
    {
		/// <summary>
		/// Supplies the same-spot rule and the holidays file path used by GetCurrentlyValidSis.
		/// </summary>
		private readonly Config config;
        private readonly ILogger<DecisionEngine> logger;
        /// <summary>
        /// Source of the current date and time of day for every time check, and of the live tag
        /// match used in the validity filter.
        /// </summary>
        private readonly ITools tools;
        private readonly IPlaybackValidation playbackValidation;
        /// <summary>
        /// Rates each spot and decides which are over-performing; those are kept out of the play
        /// list but not out of the returned candidates.
        /// </summary>
        private readonly IPlaybackPerformanceService playbackPerformanceService;
        private readonly IImpressionLiveTagsService impressionLiveTagsService;


        /// <summary>
        /// Initializes a new instance of the <see cref="DecisionEngine"/> class.
        /// </summary>
        /// <param name="config">The config<see cref="IOptionsMonitor{Config}"/>.</param>
        /// <param name="logger">The logger<see cref="ILogger{DecisionEngine}"/>.</param>
        /// <param name="tools">The tools<see cref="ITools"/>.</param>
        /// <param name="playbackValidation">The playbackValidation<see cref="IPlaybackValidation"/>.</param>
        /// <param name="playbackPerformanceService">The playbackPerformanceService<see cref="IPlaybackPerformanceService"/>.</param>
        /// <param name="impressionLiveTagsService">The impressionLiveTagsService<see cref="IImpressionLiveTagsService"/>.</param>
        public DecisionEngine(IOptionsMonitor<Config> config, ILogger<DecisionEngine> logger, ITools tools, IPlaybackValidation playbackValidation, IPlaybackPerformanceService playbackPerformanceService, IImpressionLiveTagsService impressionLiveTagsService)
        {
			// CurrentValue is read only here, so this engine keeps the options as they were when
			// it was built and does not see later changes.
			this.config = config.CurrentValue;
            this.logger = logger;
            this.tools = tools;
            this.playbackValidation = playbackValidation;
            this.playbackPerformanceService = playbackPerformanceService;
            this.impressionLiveTagsService = impressionLiveTagsService;
		}

        /// <summary>
        /// The CalculateNextSpot.
        /// </summary>
        /// <param name="queue">The queue<see cref="List{DoohSiListForScreen}"/>.</param>
        /// <param name="spotInstances">The spotInstances<see cref="List{DoohSpotInstance}"/>.</param>
        /// <param name="screenNr">The screenNr<see cref="int"/>.</param>
        /// <param name="splitNr">The splitNr<see cref="int"/>.</param>
        /// <param name="siLastPlaybackList">The siLastPlaybackList<see cref="List{SiPlaybackInScreenSplit}"/>.</param>
        /// <param name="activePlayerLiveTags">The activePlayerLiveTags<see cref="List{LiveTag}"/>.</param>
        /// <param name="siIdsToIgnoreAtLiveTagTimeoutCheck">The siIdsToIgnoreAtLiveTagTimeoutCheck<see cref="List{string}"/>.</param>
        /// <param name="currentSiId">The currentSiId<see cref="int"/>.</param>
        /// <returns>The <see cref="(DoohSpotInstance NextSpot, List{DoohSpotInstance} NextPossibleSpots)"/>.</returns>
        public (DoohSpotInstance? NextSpot, List<DoohSpotInstance> NextPossibleSpots) CalculateNextSpot(List<DoohSiListForScreen> queue, List<DoohSpotInstance> spotInstances, int screenNr, int splitNr, List<SiPlaybackInScreenSplit> siLastPlaybackList, List<LiveTag> activePlayerLiveTags, List<string> siIdsToIgnoreAtLiveTagTimeoutCheck, int currentSiId)
        {
            // The queue is chosen by screen only; if several entries share a screen number the
            // first one wins, and splitNr matters only for the cooldown lookup and the logs.
            var siList = queue.FirstOrDefault(x => x.ScreenNr == screenNr)?.SiList;

            if (siList == null)
            {
                // A missing screen and a screen whose SiList is null both end here, as a plain
                // Exception that reaches the caller.
                throw new Exception($"Failed to get SI queue for screen <{screenNr}>.");
            }

            // Lists only the IDs of the whole queue, before any filter is applied.
            logger.LogDebug("SI list of screen {ScreenNr} & split {SplitNr}: {@SiList}", screenNr, splitNr, siList.Select(x => x.SI.SpotInstanceID));

            // Keeps queued entries whose calculated twin has the same ID (case ignored) and still
            // has plays left, and that are either scheduled or live tag spots off cooldown. A
            // target below 1 means no cap: target 0 passes at any count, while target 5 passes
            // only while PlaytimesToday is 0 to 4. The counts and the cooldown are read from the
            // calculated twin, while the schedule and the live tag type come from the queued
            // entry.
            List<DoohSpotInstance> spotList = siList
                .Where(queuedSi => spotInstances
                    .Any(calculatedSi => string.Equals(calculatedSi.SI.SpotInstanceID, queuedSi.SI.SpotInstanceID, StringComparison.OrdinalIgnoreCase) && (calculatedSi.TargetPlaytimesToday < 1 || calculatedSi.PlaytimesToday < calculatedSi.TargetPlaytimesToday) && (queuedSi.NextTargetPlayback.HasValue || (queuedSi.IsLiveTagSpot() && IsLiveTagSpotOffCooldown(calculatedSi, siLastPlaybackList, screenNr, splitNr, siIdsToIgnoreAtLiveTagTimeoutCheck)))))
                .ToList();

            logger.LogDebug("1. filter - SI list of screen {ScreenNr} & split {SplitNr}: {@SiList}", screenNr, splitNr, spotList.Select(x => x.SI.SpotInstanceID));
            // Runs before ranking, so whatever it sets on these entries is already in place when
            // OrderValidDoohSis sorts them.
            impressionLiveTagsService.CalculateLiveTagSpotImpressions(spotList,activePlayerLiveTags);
            var currentlyValidSpotList = this.GetCurrentlyValidSis(spotList, activePlayerLiveTags, currentSiId);

            logger.LogDebug("2. filter - SI list of screen {ScreenNr} & split {SplitNr}: {@SiList}", screenNr, splitNr, currentlyValidSpotList.Select(x => x.SI.SpotInstanceID));

            // Must run after the validity filter and before ordering. The filter reads Validity,
            // but the ranking reads CalculationPriority and the logs read ValidFromTime and
            // ValidToTime, and those are taken from the calculated instances here. Because the
            // filtered lists hold the queue's own entry objects, the copied values also stay on
            // the queue.
            CopyValues(spotInstances, currentlyValidSpotList);

            currentlyValidSpotList = this.OrderValidDoohSis(currentlyValidSpotList) ?? new();

            // Over-performing spots are dropped only from this play list; the ranking order is
            // kept, so its first element is the best-ranked spot that is not over-performing.
            var playList = currentlyValidSpotList.Where(x => !playbackPerformanceService.IsOverPerformance(x)).ToList().DeepCopy() ?? new();
            LogNextPossibleSpotInQueue(playList, screenNr, splitNr);

            // Takes the first ranked entry that is due or is a live tag spot. A null
            // NextTargetPlayback compares false against now, so an unscheduled entry can only be
            // picked as a live tag spot, and if nothing matches NextSpot is null. Example: ranked
            // A (due 12:05) then B (due 11:58) with now at 12:00 gives B, even though A ranks
            // higher.
            var nextSpot = playList.FirstOrDefault(x => (x.NextTargetPlayback <= tools.DateTimeNow()) || (x.IsLiveTagSpot())).DeepCopy();
            LogPlaybackPerformanceInQueue(nextSpot, playList, screenNr, splitNr);
            // When no spot was picked, the ID and name are logged as null.
            logger.LogInformation("Next calculated DOOH SI for screen <{ScreenNr}> and split <{SplitNr}>: ID <{SpotInstanceID}>, Name <{SpotName}>.", screenNr, splitNr, nextSpot?.SI?.SpotInstanceID, nextSpot?.SI?.SpotName);

            // Candidates come from the full ranked list, so over-performing spots are included
            // here, while live tag spots are left out whatever their state.
            var possibleSpots = currentlyValidSpotList.Where(x => !x.IsLiveTagSpot()).ToList().DeepCopy() ?? new();

            return (nextSpot, possibleSpots);
        }

        /// <summary>
        /// The CopyValues.
        /// </summary>
        /// <param name="source">The source<see cref="List{DoohSpotInstance}"/>.</param>
        /// <param name="destination">The destination<see cref="List{DoohSpotInstance}"/>.</param>
        private static void CopyValues(List<DoohSpotInstance> source, List<DoohSpotInstance> destination)
        {
            // Walks the source and updates the first destination entry with the same ID, case
            // ignored. Source items with no match are skipped, and destination items with no
            // source keep their own values. Only the five properties below are copied.
            foreach (var src in source)
            {
                var dest = destination.FirstOrDefault(x => string.Equals(x.SI.SpotInstanceID, src.SI.SpotInstanceID, StringComparison.OrdinalIgnoreCase));

                if (dest == null)
                {
                    continue;
                }

                dest.CalculationPriority = src.CalculationPriority;
                dest.ValidFromTime = src.ValidFromTime;
                dest.ValidToTime = src.ValidToTime;
                dest.PlaytimesToday = src.PlaytimesToday;
                dest.TargetPlaytimesPerDay = src.TargetPlaytimesPerDay;
            }
        }

        /// <summary>
        /// The GetCurrentlyValidSis.
        /// </summary>
        /// <param name="siList">The siList<see cref="IEnumerable{DoohSpotInstance}"/>.</param>
        /// <param name="activePlayerLiveTags">The activePlayerLiveTags<see cref="List{LiveTag}"/>.</param>
        /// <param name="currentSiId">The currentSiId<see cref="int"/>.</param>
        /// <returns>The <see cref="List{DoohSpotInstance}"/>.</returns>
        private List<DoohSpotInstance> GetCurrentlyValidSis(IEnumerable<DoohSpotInstance> siList, List<LiveTag> activePlayerLiveTags, int currentSiId)
        {
            // Every condition must hold for an entry to stay. Non-numeric SpotInstanceIDs are
            // always dropped, since the same-spot check needs the integer. The spot just played
            // (currentSiId) is dropped unless the config allows it to run twice in a row. Date and
            // time-of-day bounds are inclusive and a missing bound counts as open; for example,
            // ValidToTime 18:00 still passes at exactly 18:00:00 and fails at 18:00:01. The clock
            // is read afresh for each entry and each check.
            return siList
                .Where(x => int.TryParse(x.SI.SpotInstanceID, out var spotId) && (spotId != currentSiId || config.Dooh.AllowContinuousPlaybackOfSameSpot))
                .Where(x => !x.Validity.ValidFromDateTime.HasValue || x.Validity.ValidFromDateTime <= tools.DateTimeNow())
                .Where(x => !x.Validity.ValidToDateTime.HasValue || x.Validity.ValidToDateTime >= tools.DateTimeNow())
                .Where(x => !x.Validity.ValidFromTime.HasValue || x.Validity.ValidFromTime <= tools.TimeSpanNow())
                .Where(x => !x.Validity.ValidToTime.HasValue || x.Validity.ValidToTime >= tools.TimeSpanNow())
                .Where(x => playbackValidation.CheckWeekdays(x.ValidWeekdays))
                .Where(x => playbackValidation.CheckHolidays(x.ValidWeekdays,config.DoohPlaybackService.HolidaysFilePath))
                .Where(x => tools.CheckForActiveLiveTags(x, activePlayerLiveTags))
                .ToList();
        }

        /// <summary>
        /// The IsLiveTagSpotOffCooldown.
        /// </summary>
        /// <param name="si">The si<see cref="DoohSpotInstance"/>.</param>
        /// <param name="siLastPlaybackList">The siLastPlaybackList<see cref="IEnumerable{SiPlaybackInScreenSplit}"/>.</param>
        /// <param name="screenNr">The screenNr<see cref="int"/>.</param>
        /// <param name="splitNr">The splitNr<see cref="int"/>.</param>
        /// <param name="siIdsToIgnoreAtLiveTagTimeoutCheck">The siIdsToIgnoreAtLiveTagTimeoutCheck<see cref="ICollection{string}"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool IsLiveTagSpotOffCooldown(DoohSpotInstance si, IEnumerable<SiPlaybackInScreenSplit> siLastPlaybackList, int screenNr, int splitNr, ICollection<string> siIdsToIgnoreAtLiveTagTimeoutCheck)
        {
            // Entries that are not live tag spots are never held back by a cooldown.
            if (!si.IsLiveTagSpot())
            {
                logger.LogDebug("SI <{SpotInstanceId}> is not a live tags spot and not affected by cooldown.", si.SI.SpotInstanceID);
                return true;
            }

            // A cooldown of zero or less turns the check off.
            if (si.CoolDownPeriodMs < 1)
            {
                logger.LogDebug("SI <{SpotInstanceId}> is off-cooldown and can be played. Remaining cooldown: {CoolDownPeriodMs}ms.", si.SI.SpotInstanceID, si.CoolDownPeriodMs);
                return true;
            }

            // Listed IDs skip the cooldown entirely. Contains uses the collection's own
            // comparison, which for a plain string list is case-sensitive, unlike the ID matching
            // in CalculateNextSpot.
            if (si.SI.SpotInstanceID is not null && siIdsToIgnoreAtLiveTagTimeoutCheck.Contains(si.SI.SpotInstanceID))
            {
                logger.LogDebug("SI <{SpotInstanceId}> is not affected by cooldown and can be played.", si.SI.SpotInstanceID);
                return true;
            }

            // Looks up the last playback record for this exact screen and split by numeric ID. A
            // non-numeric ID, or a spot never played here, finds nothing, and both timestamps then
            // count as off cooldown.
            var matchingSi = siLastPlaybackList.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr && int.TryParse(si.SI.SpotInstanceID, out var siId) && x.SiId == siId);
            var lastPlaybackEnd = matchingSi?.LastPlaybackEnd;
            var lastPlanned = matchingSi?.LastPlanned;

            // Off cooldown means strictly older than now minus the cooldown. Example: a cooldown
            // of 30000 ms at 12:00:30 gives a threshold of 12:00:00; an end at 11:59:59 passes,
            // but an end at exactly 12:00:00 does not. The same threshold applies to the last
            // planned time, and both must pass.
            var playbackEndTimeOffCooldown = lastPlaybackEnd == null || lastPlaybackEnd < tools.DateTimeNow().AddMilliseconds(-si.CoolDownPeriodMs);
            var plannedOffCooldown = lastPlanned == null || lastPlanned < tools.DateTimeNow().AddMilliseconds(-si.CoolDownPeriodMs);

            // The end time is checked first, so when both times are too recent only the end-time
            // message is logged.
            if (!playbackEndTimeOffCooldown)
            {
                // The value logged here is the configured CoolDownPeriodMs itself, not the time
                // left.
                logger.LogDebug("SI <{SpotInstanceId}> is still cooling down. Remaining cooldown: {CoolDownPeriodMs}ms,  Last playback end: {LastPlaybackEnd}.", si.SI.SpotInstanceID, si.CoolDownPeriodMs, lastPlaybackEnd);
                return false;
            }

            if (!plannedOffCooldown)
            {
                logger.LogDebug("SI <{SpotInstanceId}> is still cooling down. Remaining cooldown: {CoolDownPeriodMs}ms,  Last planned: {LastPlaybackEnd}.", si.SI.SpotInstanceID, si.CoolDownPeriodMs, lastPlanned);
                return false;
            }

            logger.LogDebug("SI <{SpotInstanceId}> is off-cooldown and can be played. Remaining cooldown: {CoolDownPeriodMs}ms,  Last playback end: {LastPlaybackEnd}, last planned: {LastPlanned}.", si.SI.SpotInstanceID, si.CoolDownPeriodMs, lastPlaybackEnd, lastPlanned);
            return true;
        }

        /// <summary>
        /// The LogNextPossibleSpotInQueue.
        /// </summary>
        /// <param name="nextPossibleSpots">The nextPossibleSpots<see cref="List{DoohSpotInstance}"/>.</param>
        /// <param name="screenNr">The screenNr<see cref="int"/>.</param>
        /// <param name="splitNr">The splitNr<see cref="int"/>.</param>
        private void LogNextPossibleSpotInQueue(List<DoohSpotInstance> nextPossibleSpots, int screenNr, int splitNr)
        {
            // Wrapped so that a failure while serialising the destructured spot only produces a
            // warning and never stops the calculation.
            try
            {
                // Logs the top of the play list, which is not always the spot chosen; the chosen
                // one must also be due or be a live tag spot.
                var nextPossibleSpot = nextPossibleSpots.FirstOrDefault();
                logger.LogInformation("Next possible SI for screen <{ScreenNr}> and split <{SplitNr}>: {@NextPossibleSpot}", screenNr, splitNr, nextPossibleSpot);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to log next possible SI for screen <{ScreenNr}> and split <{SplitNr}>.", screenNr, splitNr);
            }
        }

        /// <summary>
        /// The LogPlaybackPerformanceInQueue.
        /// </summary>
        /// <param name="chosenInstance">The chosenInstance<see cref="DoohSpotInstance?"/>.</param>
        /// <param name="possibleInstances">The possibleInstances<see cref="IReadOnlyCollection{DoohSpotInstance}"/>.</param>
        /// <param name="screenNr">The screenNr<see cref="int"/>.</param>
        /// <param name="splitNr">The splitNr<see cref="int"/>.</param>
        private void LogPlaybackPerformanceInQueue(DoohSpotInstance? chosenInstance, IReadOnlyCollection<DoohSpotInstance> possibleInstances, int screenNr, int splitNr)
        {
            // Returns before any work when Debug is off, which also spares one RatePerformance
            // call per entry. The frequency and live tag row writers have no level check of their
            // own and rely on this one.
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            try
            {
                logger.LogDebug("Playback performance for screen <{ScreenNr}> and split <{SplitNr}>", screenNr, splitNr);
                logger.LogDebug("===================================================================================================================================================================================================================");
                logger.LogDebug("| Spot instance ID    | Type                | From                | To                  | Target              | ActualPlaytimes     | Performance         | Next      | NextTargetPlayback  | Priority            |");
                logger.LogDebug("===================================================================================================================================================================================================================");

                // Rows are sorted by ID with the default string comparer, not in ranking order, so
                // only the Next column marks the chosen spot.
                foreach (var nextPossibleSpot in possibleInstances.OrderBy(x => x.SI.SpotInstanceID))
                {
                    // Each type gets its own row writer; they differ only in the Target column and
                    // in whether they check the log level themselves.
                    switch (nextPossibleSpot.DoohSiType)
                    {
                        case DoohSiType.Simple:
                            LogPlaybackPerformanceInQueueOfSimpleType(nextPossibleSpot, chosenInstance);
                            break;
                        case DoohSiType.GuaranteedFrequency:
                            LogPlaybackPerformanceInQueueOfFrequencyType(nextPossibleSpot, chosenInstance);
                            break;
                        case DoohSiType.ShareOfVoice:
                            LogPlaybackPerformanceInQueueOfShareOfVoice(nextPossibleSpot, chosenInstance);
                            break;
                        case DoohSiType.LiveTag:
                            LogPlaybackPerformanceInQueueOfLiveTagsType(nextPossibleSpot, chosenInstance);
                            break;
                        default:
                            LogPlaybackPerformanceInQueueOfOtherType(nextPossibleSpot, chosenInstance);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in a row, such as a null ID reaching PadRight, ends the whole table
                // here with a warning instead of reaching CalculateNextSpot.
                logger.LogWarning(e, "Unhandled error occurred during logging playback performance of DOOH spot instances for screen <{ScreenNr}> and split <{SplitNr}>: {Message}", screenNr, splitNr, e.Message);
            }
        }

        /// <summary>
        /// The LogPlaybackPerformanceInQueueOfSimpleType.
        /// </summary>
        /// <param name="nextPossibleSpot">The nextPossibleSpot<see cref="DoohSpotInstance"/>.</param>
        /// <param name="chosenInstance">The chosenInstance<see cref="DoohSpotInstance"/>.</param>
        private void LogPlaybackPerformanceInQueueOfSimpleType(DoohSpotInstance nextPossibleSpot, DoohSpotInstance? chosenInstance)
        {
            // Repeats the Debug check, so calling this directly with Debug off does no rating
            // work.
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            var id = nextPossibleSpot.SI.SpotInstanceID;
            var type = nextPossibleSpot.DoohSiType.ToString();
            var from = nextPossibleSpot.ValidFromTime?.ToString() ?? string.Empty;
            var to = nextPossibleSpot.ValidToTime?.ToString() ?? string.Empty;
            // Target shows the daily play goal; a TargetPlaytimesToday below 1, which
            // CalculateNextSpot treats as no cap, still prints as that number.
            var target = $"{nextPossibleSpot.TargetPlaytimesToday} times";
            var performanceResult = playbackPerformanceService.RatePerformance(nextPossibleSpot);
            var performanceText = performanceResult.GetText();
            // Matches the chosen spot by exact, case-sensitive ID, unlike the case-insensitive
            // matching used for filtering and copying.
            var isNext = chosenInstance != null && string.Equals(nextPossibleSpot.SI.SpotInstanceID, chosenInstance.SI.SpotInstanceID, StringComparison.Ordinal);
            // Joins the four priority values with dashes in the order Priority,
            // CalculationPriority, DoohPriority, LiveTagsImpressionsPriority, which differs from
            // the sort order, where LiveTagsImpressionsPriority comes before DoohPriority.
            var priority = $"{nextPossibleSpot.Priority}-{nextPossibleSpot.CalculationPriority}-{nextPossibleSpot.DoohPriority}-{nextPossibleSpot.LiveTagsImpressionsPriority}";
            // PadRight widens each value to the column width but never cuts it, so longer values
            // push the later columns to the right. The ActualPlaytimes column is filled with
            // PlaytimesToday through the TargetPlayTimesToday placeholder.
            logger.LogDebug("| {SpotInstanceId}| {Type}| {ValidFromTime}| {ValidToTime}| {Target}| {TargetPlayTimesToday}| {PerformanceText}| {IsNext}| {NextTargetPlayback}| {Priority}|", id.PadRight(20), type.PadRight(20), from.PadRight(20), to.PadRight(20), target.PadRight(20), nextPossibleSpot.PlaytimesToday.ToString().PadRight(20), performanceText.PadRight(20), isNext.ToString().PadRight(10), nextPossibleSpot.NextTargetPlayback.ToString().PadRight(20), priority.PadRight(20));
            logger.LogDebug("===================================================================================================================================================================================================================");
        }

        /// <summary>
        /// The LogPlaybackPerformanceInQueueOfFrequencyType.
        /// </summary>
        /// <param name="nextPossibleSpot">The nextPossibleSpot<see cref="DoohSpotInstance"/>.</param>
        /// <param name="chosenInstance">The chosenInstance<see cref="DoohSpotInstance"/>.</param>
        private void LogPlaybackPerformanceInQueueOfFrequencyType(DoohSpotInstance nextPossibleSpot, DoohSpotInstance? chosenInstance)
        {
            // Has no log-level check; it relies on LogPlaybackPerformanceInQueue having already
            // returned when Debug is off.
            var id = nextPossibleSpot.SI.SpotInstanceID;
            var type = nextPossibleSpot.DoohSiType.ToString();
            var from = nextPossibleSpot.ValidFromTime?.ToString() ?? string.Empty;
            var to = nextPossibleSpot.ValidToTime?.ToString() ?? string.Empty;
            // The only row whose Target shows an interval, FrequencyIntervalSec, instead of a play
            // count.
            var target = $"Every {nextPossibleSpot.FrequencyIntervalSec}s";
            var performanceResult = playbackPerformanceService.RatePerformance(nextPossibleSpot);
            var performanceText = performanceResult.GetText();
            var isNext = chosenInstance != null && string.Equals(nextPossibleSpot.SI.SpotInstanceID, chosenInstance.SI.SpotInstanceID, StringComparison.Ordinal);
            var priority = $"{nextPossibleSpot.Priority}-{nextPossibleSpot.CalculationPriority}-{nextPossibleSpot.DoohPriority}-{nextPossibleSpot.LiveTagsImpressionsPriority}";

            logger.LogDebug("| {SpotInstanceId}| {Type}| {ValidFromTime}| {ValidToTime}| {Target}| {TargetPlayTimesToday}| {PerformanceText}| {IsNext}| {NextTargetPlayback}| {Priority}|", id.PadRight(20), type.PadRight(20), from.PadRight(20), to.PadRight(20), target.PadRight(20), nextPossibleSpot.PlaytimesToday.ToString().PadRight(20), performanceText.PadRight(20), isNext.ToString().PadRight(10), nextPossibleSpot.NextTargetPlayback.ToString().PadRight(20), priority.PadRight(20));
            logger.LogDebug("===================================================================================================================================================================================================================");
        }

        /// <summary>
        /// The LogPlaybackPerformanceInQueueOfLiveTagsType.
        /// </summary>
        /// <param name="nextPossibleSpot">The nextPossibleSpot<see cref="DoohSpotInstance"/>.</param>
        /// <param name="chosenInstance">The chosenInstance<see cref="DoohSpotInstance"/>.</param>
        private void LogPlaybackPerformanceInQueueOfLiveTagsType(DoohSpotInstance nextPossibleSpot, DoohSpotInstance? chosenInstance)
        {
            // Like the frequency row, it has no level check of its own.
            var id = nextPossibleSpot.SI.SpotInstanceID;
            var type = nextPossibleSpot.DoohSiType.ToString();
            var from = nextPossibleSpot.ValidFromTime?.ToString() ?? string.Empty;
            var to = nextPossibleSpot.ValidToTime?.ToString() ?? string.Empty;
            var target = $"{nextPossibleSpot.TargetPlaytimesToday} times";
            var performanceResult = playbackPerformanceService.RatePerformance(nextPossibleSpot);
            var performanceText = performanceResult.GetText();
            var isNext = chosenInstance != null && string.Equals(nextPossibleSpot.SI.SpotInstanceID, chosenInstance.SI.SpotInstanceID, StringComparison.Ordinal);
            var priority = $"{nextPossibleSpot.Priority}-{nextPossibleSpot.CalculationPriority}-{nextPossibleSpot.DoohPriority}-{nextPossibleSpot.LiveTagsImpressionsPriority}";

            logger.LogDebug("| {SpotInstanceId}| {Type}| {ValidFromTime}| {ValidToTime}| {Target}| {TargetPlayTimesToday}| {PerformanceText}| {IsNext}| {NextTargetPlayback}| {Priority}|", id.PadRight(20), type.PadRight(20), from.PadRight(20), to.PadRight(20), target.PadRight(20), nextPossibleSpot.PlaytimesToday.ToString().PadRight(20), performanceText.PadRight(20), isNext.ToString().PadRight(10), nextPossibleSpot.NextTargetPlayback.ToString().PadRight(20), priority.PadRight(20));
            logger.LogDebug("===================================================================================================================================================================================================================");
        }

        /// <summary>
        /// The LogPlaybackPerformanceInQueueOfShareOfVoice.
        /// </summary>
        /// <param name="nextPossibleSpot">The nextPossibleSpot<see cref="DoohSpotInstance"/>.</param>
        /// <param name="chosenInstance">The chosenInstance<see cref="DoohSpotInstance"/>.</param>
        private void LogPlaybackPerformanceInQueueOfShareOfVoice(DoohSpotInstance nextPossibleSpot, DoohSpotInstance? chosenInstance)
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            var id = nextPossibleSpot.SI.SpotInstanceID;
            var type = nextPossibleSpot.DoohSiType.ToString();
            var from = nextPossibleSpot.ValidFromTime?.ToString() ?? string.Empty;
            var to = nextPossibleSpot.ValidToTime?.ToString() ?? string.Empty;
            // Uses the same count-style Target as simple spots.
            var target = $"{nextPossibleSpot.TargetPlaytimesToday} times";
            var performanceResult = playbackPerformanceService.RatePerformance(nextPossibleSpot);
            var performanceText = performanceResult.GetText();
            var isNext = chosenInstance != null && string.Equals(nextPossibleSpot.SI.SpotInstanceID, chosenInstance.SI.SpotInstanceID, StringComparison.Ordinal);
            var priority = $"{nextPossibleSpot.Priority}-{nextPossibleSpot.CalculationPriority}-{nextPossibleSpot.DoohPriority}-{nextPossibleSpot.LiveTagsImpressionsPriority}";

            logger.LogDebug("| {SpotInstanceId}| {Type}| {ValidFromTime}| {ValidToTime}| {Target}| {TargetPlayTimesToday}| {PerformanceText}| {IsNext}| {NextTargetPlayback}| {Priority}|", id.PadRight(20), type.PadRight(20), from.PadRight(20), to.PadRight(20), target.PadRight(20), nextPossibleSpot.PlaytimesToday.ToString().PadRight(20), performanceText.PadRight(20), isNext.ToString().PadRight(10), nextPossibleSpot.NextTargetPlayback.ToString().PadRight(20), priority.PadRight(20));
            logger.LogDebug("===================================================================================================================================================================================================================");
        }

        /// <summary>
        /// The LogPlaybackPerformanceInQueueOfOtherType.
        /// </summary>
        /// <param name="nextPossibleSpot">The nextPossibleSpot<see cref="DoohSpotInstance"/>.</param>
        /// <param name="chosenInstance">The chosenInstance<see cref="DoohSpotInstance"/>.</param>
        private void LogPlaybackPerformanceInQueueOfOtherType(DoohSpotInstance nextPossibleSpot, DoohSpotInstance? chosenInstance)
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            var id = nextPossibleSpot.SI.SpotInstanceID;
            var type = nextPossibleSpot.DoohSiType.ToString();
            var from = nextPossibleSpot.ValidFromTime?.ToString() ?? string.Empty;
            var to = nextPossibleSpot.ValidToTime?.ToString() ?? string.Empty;
            // Any DoohSiType value not matched by the switch lands here and gets a blank Target
            // column.
            var target = string.Empty;
            var performanceResult = playbackPerformanceService.RatePerformance(nextPossibleSpot);
            var performanceText = performanceResult.GetText();
            var isNext = chosenInstance != null && string.Equals(nextPossibleSpot.SI.SpotInstanceID, chosenInstance.SI.SpotInstanceID, StringComparison.Ordinal);
            var priority = $"{nextPossibleSpot.Priority}-{nextPossibleSpot.CalculationPriority}-{nextPossibleSpot.DoohPriority}-{nextPossibleSpot.LiveTagsImpressionsPriority}";

            logger.LogDebug("| {SpotInstanceId}| {Type}| {ValidFromTime}| {ValidToTime}| {Target}| {TargetPlayTimesToday}| {PerformanceText}| {IsNext}| {NextTargetPlayback}| {Priority}|", id.PadRight(20), type.PadRight(20), from.PadRight(20), to.PadRight(20), target.PadRight(20), nextPossibleSpot.PlaytimesToday.ToString().PadRight(20), performanceText.PadRight(20), isNext.ToString().PadRight(10), nextPossibleSpot.NextTargetPlayback.ToString().PadRight(20), priority.PadRight(20));
            logger.LogDebug("===================================================================================================================================================================================================================");
        }

        /// <summary>
        /// The OrderValidDoohSis.
        /// </summary>
        /// <param name="siList">The siList<see cref="List{DoohSpotInstance}"/>.</param>
        /// <returns>The <see cref="List{DoohSpotInstance}"/>.</returns>
        private List<DoohSpotInstance> OrderValidDoohSis(List<DoohSpotInstance> siList)
        {
            // Random values are drawn before sorting and serve only as the last tie-break, so
            // entries equal on every other key come out in a fresh random order on each call.
            AddRandomValues(siList);

            // Higher priorities win, compared in the order Priority, CalculationPriority,
            // LiveTagsImpressionsPriority, DoohPriority. Ties then go to the earliest
            // NextTargetPlayback, where a null target sorts before any time, and then to the
            // shortest cooldown. Example: two entries with equal priorities due at 12:00 and 12:03
            // come out with the 12:00 entry first.
            return siList
                .OrderByDescending(x => x.Priority)
                .ThenByDescending(x => x.CalculationPriority)
                .ThenByDescending(x => x.LiveTagsImpressionsPriority)
                .ThenByDescending(x => x.DoohPriority)
                .ThenBy(x => x.NextTargetPlayback)
                .ThenBy(x => x.CoolDownPeriodMs)
                .ThenBy(x => x.RandomValue)
                .ToList();
        }

        /// <summary>
        /// The AddRandomValues.
        /// </summary>
        /// <param name="siList">The siList<see cref="List{DoohSpotInstance}"/>.</param>
        private void AddRandomValues(List<DoohSpotInstance> siList)
        {
            foreach (var item in siList)
            {
                // Overwrites any earlier value on each call; a new Random is created for each
                // item.
                item.RandomValue = new Random().NextDouble();
            }
        }
    }
}

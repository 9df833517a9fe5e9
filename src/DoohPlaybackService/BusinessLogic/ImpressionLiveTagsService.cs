/*
 * Fills in live-tag impression data for a batch of DOOH spot instances from the player's active
 * live tags, but only when UseImpressionsForPlayout is on. The public method overwrites each
 * spot's ActiveLiveTagsImpressionsInfos with the result of the private per-spot overload and then
 * writes a debug table of the queue. The per-spot overload returns null for spots that are not
 * live-tag spots and for any spot whose calculation throws, so one failing spot does not stop the
 * batch. Otherwise it keeps only infos with a non-blank segment, passes them through
 * BySpotInstance and GroupBySegment, and materialises a list.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Interfaces.BusinessLogic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DoohPlaybackService.BusinessLogic
{
    /// <summary>
    /// This class should be used if we have a <see cref="DoohPlaybackService.DTOs.DoohSpotInstance"/> whose
    /// <see cref="DoohSiType"/> is <see cref="DoohSiType.LiveTag"/>.
    ///
    /// When the field <see cref="Config.Dooh.UseImpressionsForPlayout"/> is set to <see langword="true"/> the
    /// persisted live tags impressions are loaded and the impressions of this service will be calculated.
    ///
    /// The impressions differ per played DOOH spot instance, because the affected geo sections per spot
    /// instance play a role in calculating the impressions.
    /// </summary>
    public sealed class ImpressionLiveTagsService : IImpressionLiveTagsService
    {
        private readonly ILogger<ImpressionLiveTagsService> logger;
        private readonly Config config;

        public ImpressionLiveTagsService(
            ILogger<ImpressionLiveTagsService> logger,
            IOptions<Config> configOptions)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            config = configOptions.Value;
        }

        /// <inheritdoc />
        public void CalculateLiveTagSpotImpressions(
            IReadOnlyCollection<DoohSpotInstance?> spotInstances,
            IReadOnlyCollection<LiveTag?> activePlayerLiveTags)
        {
            // Null collections are rejected even when the feature is switched off, because these
            // checks run before the config check.
            ArgumentNullException.ThrowIfNull(spotInstances);
            ArgumentNullException.ThrowIfNull(activePlayerLiveTags);

            // When disabled, the method returns before the loop, so existing
            // ActiveLiveTagsImpressionsInfos values stay as they were.
            if (!config.Dooh.UseImpressionsForPlayout)
            {
                return;
            }

            // Every element is reassigned, so non-live-tag spots end up with null. A null element
            // makes the per-spot call throw, which ends the loop.
            foreach (var spotInstance in spotInstances)
            {
                spotInstance.ActiveLiveTagsImpressionsInfos = CalculateLiveTagSpotImpressions(
                    spotInstance,
                    activePlayerLiveTags);
            }

            LogImpressionsLiveTagsSpotsInQueue(spotInstances);
        }

        private List<DoohSpotInstance.LiveTagsImpressionsInfo>? CalculateLiveTagSpotImpressions(
            DoohSpotInstance? spotInstance,
            IReadOnlyCollection<LiveTag?> activePlayerLiveTags)
        {
            ArgumentNullException.ThrowIfNull(spotInstance);
            ArgumentNullException.ThrowIfNull(activePlayerLiveTags);

            // Repeats the switch so the overload also returns null on its own when impressions are
            // disabled.
            if (!config.Dooh.UseImpressionsForPlayout)
            {
                return null;
            }

            try
            {
                if (!spotInstance.IsLiveTagSpot())
                {
                    return null;
                }

                // Blank or whitespace segments are removed before BySpotInstance and
                // GroupBySegment run, so the grouping never sees such a segment.
                return activePlayerLiveTags.GetActiveLiveTagsImpressionsInfos()
                    .Where(x => !string.IsNullOrWhiteSpace(x.Segment))
                    .BySpotInstance(spotInstance)
                    .GroupBySegment()
                    .ToList();
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; execution falls through to the null return
                // below.
                logger.LogError(
                    ex,
                    "Failed to calculate live tag spot impressions for SI <{SpotInstanceId}>.",
                    spotInstance.SI.SpotInstanceID);
            }

            return null;
        }

        /// <summary>
        /// Logs impression live tags of spots in queue if log level is at least "debug".
        /// </summary>
        private void LogImpressionsLiveTagsSpotsInQueue(IEnumerable<DoohSpotInstance?> spotInstances)
        {
            // Building the table is skipped entirely unless debug logging is enabled.
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            try
            {
                logger.LogDebug("Impressions live tags in queue:");
                logger.LogDebug("=========================================================================================================================================================================");   // 169 "="
                logger.LogDebug("| Spot instance ID    | ActualPlaytimes     | Impressions sum     | Impressions                                                                                         |");
                logger.LogDebug("=========================================================================================================================================================================");   // 169 "="

                // Sorting by spot instance ID gives a stable row order between calls.
                var orderedSis = spotInstances.OrderBy(x => x.SI.SpotInstanceID);

                foreach (var spotInstance in orderedSis)
                {
                    // Only live-tag spots get a row.
                    if (!spotInstance.IsLiveTagSpot())
                    {
                        continue;
                    }

                    var id = spotInstance.SI.SpotInstanceID;
                    // The "Impressions sum" column shows LiveTagsImpressionsPriority as text.
                    var impressionsSum = spotInstance.LiveTagsImpressionsPriority.ToString();
                    // A null list becomes empty, so the row shows a blank details column instead
                    // of throwing.
                    var liveTagImpressionsForLog = spotInstance.ActiveLiveTagsImpressionsInfos?
                        .Select(x => $"{x.Segment}({x.Impressions})")
                        .ToList() ?? new List<string>();

                    // The padding widths of 20 and 100 match the header columns. Longer values are
                    // not truncated and widen the row. The second column prints PlaytimesToday.
                    logger.LogDebug(
                        "| {SpotInstanceId}| {TargetPlayTimesToday}| {Impressions}| {ImpressionDetails}|",
                        id.PadRight(20),
                        spotInstance.PlaytimesToday.ToString().PadRight(20),
                        impressionsSum.PadRight(20),
                        string.Join(", ", liveTagImpressionsForLog).PadRight(100));

                    logger.LogDebug("=========================================================================================================================================================================");    // 169 "="
                }
            }
            catch (Exception ex)
            {
                // Logging failures are reported as a warning and never propagate to
                // CalculateLiveTagSpotImpressions.
                logger.LogWarning(
                    ex,
                    "Unhandled error occurred during logging impressions live tags of DOOH spot instances: {Message}",
                    ex.Message);
            }
        }
    }
}

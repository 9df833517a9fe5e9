/*
 * Picks the spot instance that a player should show next on a given screen and split, and picks
 * again when live tags change. GetNextSpot rebuilds the candidate list from the playlist XML, the
 * UDC data and today's operation time. It adds playtimes, next target playback, cool-down and
 * calculation priority to each candidate, then filters by split, split priority and conflict tags
 * and lets the decision engine choose. If the engine returns no spot, ad serving and then fill-up
 * spots are tried while air time is left. RecalculateNextSpot reuses the candidate list that
 * GetNextSpot stored for that screen and split. Both paths share a per-screen queue whose target
 * playback times are moved forward when a spot is planned and put back when a plan is replaced.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.Udc.Abstractions;
using DoohPlaybackService.Enums;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.BusinessLogic.AdServing;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Interfaces.Utilities;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Xml;

namespace DoohPlaybackService.BusinessLogic
{
    /// <summary>
    /// Holds mutable state per screen and per screen/split pair across calls. Every public call
    /// reads and rewrites that state, so results depend on the order and history of earlier calls
    /// on the same instance.
    /// </summary>
    public class SpotCalculator : ISpotCalculator
    {
        /// <summary>
        /// Used in two ways: a new scope is created for each SI to resolve the playtimes reporting
        /// service, and the next target playback calculator is resolved directly from this
        /// provider.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<SpotCalculator> logger;
        private readonly Config config;
        private readonly ITools tools;
        private readonly IPlayerClient playerClient;
        private readonly IUdcService udcService;
        private readonly IDecisionEngine decisionEngine;
        private readonly IAdServingSpotService adServingSpotService;
        private readonly IPlaybackValidation playbackValidation;
        private readonly IAirTimeService airTimeService;
        private readonly IFillUpService fillUpService;
        /// <summary>
        /// Date (midnight) of the last time the queue was rebuilt. When the current date is later,
        /// the next calculation sets dataChanged, which forces a rebuild.
        /// </summary>
        private DateTime lastCalculationDate;
        /// <summary>
        /// Refreshed on every GetUdcSIs call through GetValidatedBufferPercentage. It feeds the
        /// cool-down calculation and the next target playback calculator.
        /// </summary>
        private int bufferPercentage;
        /// <summary>
        /// Copied from the UDC data on every GetUdcSIs call and passed unchanged to the next target
        /// playback calculator.
        /// </summary>
        private double airTimeRatioPercent;

        /// <summary>
        /// Snapshot of the last valid DOOH SI list per screen, taken before the list is enriched. A
        /// fresh list is compared with it to detect UDC or playlist changes. Only screens 1 and 2
        /// are seeded, and lookups use First, so any other screen number throws
        /// InvalidOperationException.
        /// </summary>
        private readonly List<DoohSiListForScreen> lastDoohSIs = new List<DoohSiListForScreen>
        {
            new DoohSiListForScreen
            {
                ScreenNr = 1,
                SiList = new List<DoohSpotInstance>()
            },
            new DoohSiListForScreen
            {
                ScreenNr = 2,
                SiList = new List<DoohSpotInstance>()
            }
        };

        /// <summary>
        /// Working list per screen that is handed to the decision engine. Its entries carry
        /// NextTargetPlayback, LastCalculatedTargetPlayback and InitiallyCalculatedInterval from
        /// one call to the next. The list is replaced by a deep copy of the new calculation only
        /// when data changed. Otherwise it keeps the target times moved by planning. As with
        /// lastDoohSIs, only screens 1 and 2 exist.
        /// </summary>
        private readonly List<DoohSiListForScreen> queue = new List<DoohSiListForScreen>
        {
            new DoohSiListForScreen
            {
                ScreenNr = 1,
                SiList = new List<DoohSpotInstance>()
            },
            new DoohSiListForScreen
            {
                ScreenNr = 2,
                SiList = new List<DoohSpotInstance>()
            }
        };

        /// <summary>
        /// Planned result per screen/split. It is cleared to null at the start of each calculation
        /// and set when a non-fill-up spot is planned or a recalculated spot is accepted.
        /// RecalculateNextSpot reads it as the previously planned spot.
        /// </summary>
        private readonly List<SiInScreenSplit> lastCalculatedSIsForScreenSplit = new List<SiInScreenSplit>();
        /// <summary>
        /// Candidate list per screen/split as left by the last calculation. It is emptied at the
        /// start of each calculation, so an early return leaves recalculation with nothing to work
        /// on.
        /// </summary>
        private readonly List<DoohSiListForScreenSplit> lastKnownValidDoohSIsForScreenSplit = new List<DoohSiListForScreenSplit>();
        /// <summary>
        /// Playlist priority per screen/split, used as the minimum priority a DOOH candidate must
        /// reach. A split has no entry until UpdateCurrentPriorityOfSplit first writes one for it.
        /// </summary>
        private readonly List<PrioOfScreenSplit> prioOfScreenSplit = new List<PrioOfScreenSplit>();
        /// <summary>
        /// Deactivation period copied from the UDC location properties in GetUdcSIs. It is checked
        /// through playbackValidation and also passed into the valid-time and next-target
        /// calculations.
        /// </summary>
        private readonly DateTimeFromTo doohIsDeactivatedDateTimeRange = new DateTimeFromTo();

        /// <summary>
        /// Last seen operation time per screen, starting as null. The first call therefore counts
        /// as a change unless today's operation time is also null.
        /// </summary>
        private readonly List<OperationTimeForScreen> lastOperationTime = new List<OperationTimeForScreen>
        {
            new OperationTimeForScreen { OperationTime = null, ScreenNr = 1 },
            new OperationTimeForScreen { OperationTime = null, ScreenNr = 2 }
        };

        // Ctor
        public SpotCalculator(
            IServiceProvider serviceProvider,
            IOptionsMonitor<Config> config,
            IPlayerClient playerClient,
            IUdcService udcService,
            IDecisionEngine decisionEngine,
            IAdServingSpotService adServingSpotService,
            ILogger<SpotCalculator> logger,
            ITools tools,
            IPlaybackValidation playbackValidation,
            IAirTimeService airTimeService,
            IFillUpService fillUpService)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.playerClient = playerClient ?? throw new ArgumentNullException(nameof(playerClient));
            this.udcService = udcService ?? throw new ArgumentNullException(nameof(udcService));
            this.decisionEngine = decisionEngine ?? throw new ArgumentNullException(nameof(decisionEngine));
            this.adServingSpotService = adServingSpotService ?? throw new ArgumentNullException(nameof(adServingSpotService));
            // Only the value current at construction is kept, so later changes to the monitored
            // options do not reach this instance.
            this.config = config.CurrentValue ?? throw new ArgumentNullException(nameof(config));
            // Set to yesterday so that the first calculation sees a new day, sets dataChanged and
            // fills the queue.
            lastCalculationDate = DateTime.Today.AddDays(-1);
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.tools = tools ?? throw new ArgumentNullException(nameof(tools));
            this.playbackValidation = playbackValidation ?? throw new ArgumentNullException(nameof(playbackValidation));
            this.airTimeService = airTimeService ?? throw new ArgumentNullException(nameof(airTimeService));
            this.fillUpService = fillUpService ?? throw new ArgumentNullException(nameof(fillUpService));
        }

        /// <summary>
        /// The order of the steps matters. The calculation resets this split's stored plan and
        /// candidates and rebuilds them, the decision engine chooses, a fallback is tried, and only
        /// then is the queue updated. Exceptions from the playlist check and the enrichment steps
        /// are not caught here and propagate to the caller. The result is null when nothing can be
        /// played.
        /// </summary>
        public SpotInstanceCalculationResult GetNextSpot(
            int screenNr,
            int splitNr,
            int currentSiId,
            int siIdToBePlayed,
            List<SiPlaybackInScreenSplit> siLastPlaybackList,
            List<LiveTag> activePlayerLiveTags)
        {
            // Returns an empty list when spot injection is not allowed, UDC data is missing or
            // DOOH is deactivated. In those cases the engine is skipped and only the fallback can
            // produce a spot.
            var spotInstances = CalculateDoohSpotInstances(
                screenNr: screenNr,
                splitNr: splitNr,
                currentSiId: currentSiId,
                siIdToBePlayed: siIdToBePlayed);

            // possibleSpotInstances is what the engine still considered possible. The fill-up
            // service receives it when no DOOH spot was chosen.
            var (spotInstance, possibleSpotInstances) = GetNextDoohSpot(screenNr, splitNr, spotInstances, siLastPlaybackList, activePlayerLiveTags, currentSiId);

            // The fallback runs only when the DOOH path produced no result, and it is itself gated
            // by the remaining air time.
            spotInstance ??= GetAlternativeNextSpot(screenNr, possibleSpotInstances, activePlayerLiveTags);

            // Called for fallback results as well. It returns without changes for a null result or
            // a fill-up, so a fill-up spot leaves no stored plan for this split.
            UpdateQueueAccordingToCalculatedSpot(screenNr, splitNr, siLastPlaybackList, spotInstance, spotInstances);

            logger.LogInformation(
                "Send next SI-ID to player (screen <{ScreenNr}>, split <{SplitNr}>): <{SpotInstanceId}>",
                screenNr,
                splitNr,
                spotInstance?.SpotInstance?.SpotInstanceID);

            // May be null. In that case the player is sent no SI-ID, which the log above records
            // as empty.
            return spotInstance;
        }

        /// <summary>
        /// Returns (false, null) when the planned spot should stay. It returns (true, spot) when
        /// the plan is replaced, and spot can be null. For example, when no stored candidates
        /// exist, the fallback finds nothing and the previous plan was a live tag spot, the result
        /// is (true, null).
        /// </summary>
        public (bool, SpotInstanceCalculationResult) RecalculateNextSpot(
            int screenNr,
            int splitNr,
            List<LiveTag> liveTags,
            List<SiPlaybackInScreenSplit> siLastPlaybackList,
            int currentSiId)
        {
            // Both values come from the last GetNextSpot for this screen/split. If it never ran
            // for this pair, both are null and only the fallback can produce a spot.
            var previouslyPlannedSpot = GetLastCalculatedSiForScreenSplit(screenNr, splitNr);
            var spotInstances = lastKnownValidDoohSIsForScreenSplit.FirstOrDefault(
                    x => x.ScreenNr == screenNr && x.SplitNr == splitNr)
                ?.SiList;

            // recalculated is false only when DOOH is deactivated or no stored candidates exist.
            // It is true whenever the engine ran, even if the engine chose nothing.
            var (recalculated, recalculatedSpot, nextPossibleSpots) = RecalculateNextDoohSpot(screenNr, splitNr, liveTags, siLastPlaybackList, spotInstances, previouslyPlannedSpot, currentSiId);

            // Unlike GetNextSpot, this uses the live tags passed in for the recalculation, so a
            // tag change can also change the ad serving choice.
            recalculatedSpot ??= GetAlternativeNextSpot(screenNr, nextPossibleSpots, liveTags);

            // The call gives up only when the engine did not run and the fallback also found
            // nothing. An engine run with a null result still goes on to the replacement decision.
            if (!recalculated && recalculatedSpot == null)
            {
                return (false, null);
            }

            // The stored candidate list is passed on so that the target time of the new spot can
            // be taken from it.
            return GetRecalculatedSpot(screenNr, splitNr, recalculatedSpot, previouslyPlannedSpot, siLastPlaybackList, spotInstances);
        }

        // Get alternative spot (if there is no active ad serving campaign and no release schedule) from fill up SIs.
        private SpotInstanceCalculationResult GetAlternativeNextSpot(int screenNr, List<DoohSpotInstance> possibleSpotInstances, IEnumerable<LiveTag> liveTags)
        {
            // Ad serving and fill-up are both skipped when no air time is left. DOOH spots are not
            // affected, because this method only runs when the DOOH path returned no result.
            if (!airTimeService.CheckIfAirTimeIsAvailable())
            {
                logger.LogInformation(
                    "Currently no air time ratio is left for screen <{ScreenNr}>. Ad serving and fill up spots are not taken into consideration.",
                    screenNr);

                return null;
            }

            // Ad serving comes first. A fill-up spot is only looked for when the ad serving result
            // is null.
            var nextAdServingSpot = GetNextAdServingSpot(screenNr, liveTags);

            return nextAdServingSpot ?? GetNextFillUpSpot(screenNr, possibleSpotInstances);
        }

        private SpotInstanceCalculationResult GetNextAdServingSpot(int screenNr, IEnumerable<LiveTag> liveTags)
        {
            // Blocks the calling thread on the async call with no cancellation.
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException.
            var result = adServingSpotService.GetNextAdServingSpotAsync(screenNr, liveTags, CancellationToken.None).GetAwaiter().GetResult();

            return result.ToSpotInstanceCalculationResult();
        }

        private SpotInstanceCalculationResult GetNextFillUpSpot(int screenNr, List<DoohSpotInstance> possibleSpotInstances)
        {
            var spotInstance = fillUpService.GetNextFillUpSpot(screenNr, possibleSpotInstances);

            // Unlike the DOOH and ad serving conversions, this one is called with an extra true
            // argument.
            return spotInstance.ToSpotInstanceCalculationResult(true);
        }

        // Recalculation could result in recalculated spot or previously planned spot so decide which one to use
        private (bool, SpotInstanceCalculationResult) GetRecalculatedSpot(int screenNr, int splitNr, SpotInstanceCalculationResult nextSpot, SpotInstanceCalculationResult previouslyPlannedSpot, List<SiPlaybackInScreenSplit> siLastPlaybackList, List<DoohSpotInstance> spotInstances)
        {
            // When the planned spot stays, the caller gets false even though a new calculation
            // ran. The queue and stored state are then left untouched.
            if (!ShouldPlannedSpotBeReplaced(screenNr, previouslyPlannedSpot, nextSpot))
            {
                return (false, null);
            }

            // Stored state, queue times and playback records change only after the replacement is
            // accepted.
            UpdateQueueAccordingToRecalculatedSpot(screenNr, splitNr, siLastPlaybackList, nextSpot, spotInstances, previouslyPlannedSpot);

            logger.LogInformation(
                "Recalculated planned spot for screen <{ScreenNr}>, split <{SplitNr}> after live tag change: previous SI-ID <{PreviouslyPlannedSpotSpotInstanceId}> (is fill-up: <{PreviouslyPlannedSpotIsFillUp}>), new SI-ID <{NextSpotSpotInstanceId}> (is fill-up: <{NextSpotIsFillUp}>).",
                screenNr,
                splitNr,
                previouslyPlannedSpot?.SpotInstance?.SpotInstanceID,
                previouslyPlannedSpot?.IsFillUp,
                nextSpot?.SpotInstance?.SpotInstanceID,
                nextSpot?.IsFillUp);

            return (true, nextSpot);
        }

        // Try to find next spot based on next calculation
        private (bool, SpotInstanceCalculationResult, List<DoohSpotInstance>) RecalculateNextDoohSpot(
            int screenNr,
            int splitNr,
            List<LiveTag> liveTags,
            List<SiPlaybackInScreenSplit> siLastPlaybackList,
            List<DoohSpotInstance> spotInstances,
            SpotInstanceCalculationResult previouslyPlannedSpot,
            int currentSiId)
        {
            // Checked again here because the deactivation period may have started since the last
            // GetNextSpot stored its candidates.
            if (CheckIfDoohIsDeactivated())
            {
                return (false, null, new List<DoohSpotInstance>());
            }

            // The list is null when GetNextSpot never ran for this split. It is empty when that
            // call returned early or every candidate was filtered out.
            if (spotInstances == null || spotInstances.Count < 1)
            {
                logger.LogInformation("No last known valid dooh spots found according to pre-calculation.");

                return (false, null, new List<DoohSpotInstance>());
            }

            // Unlike GetNextDoohSpot, which passes an empty list, this passes the previously
            // planned SI-ID. The list holds a single null entry when there was no plan.
            var (doohSpotInstance, possibleDoohSpotInstances)
                = decisionEngine.CalculateNextSpot(
                    queue,
                    spotInstances,
                    screenNr,
                    splitNr,
                    siLastPlaybackList,
                    liveTags,
                    new List<string> { previouslyPlannedSpot?.SpotInstance?.SpotInstanceID },
                    currentSiId);

            // Reports true even when the engine chose nothing, so the caller still applies the
            // replacement rules.
            return (true, doohSpotInstance.ToSpotInstanceCalculationResult(), possibleDoohSpotInstances);
        }

        /// <summary>
        /// Unlike the first-calculation update, this does not skip fill-up results and also stores
        /// a null result. A replacement by nothing therefore clears the stored plan for the split.
        /// </summary>
        private void UpdateQueueAccordingToRecalculatedSpot(
            int screenNr,
            int splitNr,
            List<SiPlaybackInScreenSplit> siLastPlaybackList,
            SpotInstanceCalculationResult nextSpot,
            List<DoohSpotInstance> spotInstances,
            SpotInstanceCalculationResult previouslyPlannedSpot)
        {
            logger.LogDebug(
                "The previously planned SI <{PreviousSiId}> is going to be replaced by the recalculated SI <{RecalculatedSiId}>.",
                previouslyPlannedSpot?.SpotInstance?.SpotInstanceID,
                nextSpot?.SpotInstance?.SpotInstanceID);

            // Stored first and unconditionally, so the next recalculation compares against the
            // spot accepted here.
            tools.UpdateOrCreateSiInScreenSplit(
                siInScreenSplit: lastCalculatedSIsForScreenSplit,
                siResult: nextSpot,
                screenNr: screenNr,
                splitNr: splitNr);

            if (nextSpot != null)
            {
                // Moves the queue's target time for the new spot. A fill-up or ad serving ID that
                // is not in the queue or in the candidate list leaves the queue unchanged.
                UpdateTargetTimeSpotInQueue(
                    nextSiId: nextSpot.SpotInstance?.SpotInstanceID,
                    spotInstances: spotInstances,
                    screenNr: screenNr);

                // Convert.ToInt32 turns a null ID string into 0. The new spot is recorded as
                // planned now with no playback yet.
                tools.UpdateOrCreateSiPlaybackInScreenSplit(
                    lastSiPlayback: siLastPlaybackList,
                    siId: Convert.ToInt32(nextSpot.SpotInstance?.SpotInstanceID),
                    screenNr: screenNr,
                    splitNr: splitNr,
                    lastPlayed: null,
                    plannedFor: DateTime.Now);
            }

            // The old plan is undone only when it had an ID. A null previous plan leaves the queue
            // and playback records as they are.
            if (previouslyPlannedSpot?.SpotInstance?.SpotInstanceID != null)
            {
                var spotToBeRevertedInQueue = GetSiFromQueue(screenNr, previouslyPlannedSpot.SpotInstance.SpotInstanceID);

                // Put back only when a previous planning step saved a time. Example: if planning
                // had moved the target from 10:00 to 10:05 and saved 10:00, the replaced spot's
                // target goes back to 10:00 and it is due again.
                if (spotToBeRevertedInQueue?.LastCalculatedTargetPlayback.HasValue == true)
                {
                    spotToBeRevertedInQueue.NextTargetPlayback = spotToBeRevertedInQueue.LastCalculatedTargetPlayback;

                    logger.LogDebug("SI <{SpotInstanceId}>'s next target playback is reverted to {NextTargetPlayback} during updating queue according to recalculated spot.", previouslyPlannedSpot.SpotInstance.SpotInstanceID, spotToBeRevertedInQueue.NextTargetPlayback);

                }

                // Resets the planned-for time of the replaced spot to DateTime.MinValue, so its
                // record no longer carries a plan time from the earlier calculation.
                tools.UpdateOrCreateSiPlaybackInScreenSplit(
                    lastSiPlayback: siLastPlaybackList,
                    siId: Convert.ToInt32(previouslyPlannedSpot?.SpotInstance?.SpotInstanceID),
                    screenNr: screenNr,
                    splitNr: splitNr,
                    lastPlayed: null,
                    plannedFor: DateTime.MinValue);
            }
        }

        /// <summary>
        /// Builds and stores the candidate list for one screen/split. A missing spot to be played
        /// or a playlist without it makes the injection check throw, and that exception leaves this
        /// method after the stored state has already been reset.
        /// </summary>
        private List<DoohSpotInstance> CalculateDoohSpotInstances(int screenNr, int splitNr, int currentSiId, int siIdToBePlayed)
        {
            var doohSpotInstances = new List<DoohSpotInstance>();

            // Both resets happen before any early return. A calculation that stops early therefore
            // leaves recalculation with no candidates and no plan for this split.
            tools.UpdateOrCreateDoohSiListInScreenSplit(
                doohSiListInScreenSplit: lastKnownValidDoohSIsForScreenSplit,
                doohSis: new List<DoohSpotInstance>(),
                screenNr: screenNr,
                splitNr: splitNr);

            tools.UpdateOrCreateSiInScreenSplit(
                siInScreenSplit: lastCalculatedSIsForScreenSplit,
                siResult: null,
                screenNr: screenNr,
                splitNr: splitNr);

            var dataChanged = false;

            // Uses tools.DateTimeNow for the new-day check, while the operation time and playtimes
            // below use DateTime.Today.
            if (lastCalculationDate < tools.DateTimeNow().Date)
            {
                dataChanged = true;

                logger.LogInformation(
                    "New day started. SI list of screen {ScreenNr} and split {SplitNr} would be reloaded soon.",
                    screenNr,
                    splitNr);
            }

            var playlistXml = tools.LoadPlaylistXml(screenNr);

            logger.LogDebug("Got playlist.xml.");

            // This check runs before the UDC data is read, so a non-injectable playlist position
            // needs no UDC data at all.
            if (!CheckIfSpotInjectionAllowed(playlistXml, siIdToBePlayed))
            {
                logger.LogInformation(
                    "Playlist must not be interrupted according to flag 'AllowSpotInjection'. Return next spot: <>.");

                return doohSpotInstances;
            }

            var udcData = udcService.GetUdcData();

            if (udcData == null)
            {
                logger.LogWarning("No spot instances calculated due to empty UDC data.");
                return doohSpotInstances;
            }

            // Besides returning the SIs, this refreshes the buffer percentage, the air time ratio
            // and the deactivation period. The deactivation check below depends on those values,
            // so it must come after this call.
            var udcSIs = GetUdcSIs(udcData);

            if (CheckIfDoohIsDeactivated())
            {
                logger.LogInformation("No spot instances calculated due to DOOH is deactivated.");
                return doohSpotInstances;
            }

            // Both this call and the next can set dataChanged through ref. Either an operation
            // time change or a change in the SI list triggers a queue rebuild.
            var operationTime = GetOperationTimes(screenNr, ref dataChanged);

            doohSpotInstances = GetDoohSpotInstances(screenNr, playlistXml, udcSIs, ref dataChanged);

            // Enrichment runs on the SIs of every split of the screen, because the queue covers
            // the whole screen. Calculation priority must come after next target playback, because
            // it reads each SI's new NextTargetPlayback.
            AddPlaytimesToSIs(
                doohSIs: doohSpotInstances,
                screenNr: screenNr);

            AddNextTargetPlaybackToSIs(
                doohSIs: doohSpotInstances,
                screenNr: screenNr,
                op: operationTime);

            AddCoolDownPeriodToSIs(
                spotInstances: doohSpotInstances,
                screenNr: screenNr,
                op: operationTime);

            AddCalculationPriorityToSIs(
                spotInstances: doohSpotInstances,
                screenNr: screenNr,
                op: operationTime);

            LogAddedSiProperties(
                spotInstances: doohSpotInstances,
                screenNr: screenNr);

            // The queue is replaced only on change. A rebuild triggered by one split also resets
            // the queue times seen by every other split of the same screen.
            if (dataChanged)
            {
                logger.LogInformation(
                    "UDC data, DoohSpotList or playlist.xml has changed or new day started.");

                logger.LogDebug(
                    "SI list of screen {ScreenNr} & split {SplitNr} before change: {@SiList}.",
                    screenNr,
                    splitNr,
                    queue.First(x => x.ScreenNr == screenNr).SiList);

                // Deep copied so that the later split and priority filtering, and any changes to
                // the returned instances, do not alter the queue entries.
                queue.First(x => x.ScreenNr == screenNr).SiList = doohSpotInstances.DeepCopy();

                logger.LogDebug(
                    "SI list of screen {ScreenNr} & split {SplitNr} after change: {@SiList}.",
                    screenNr,
                    splitNr,
                    queue.First(x => x.ScreenNr == screenNr).SiList);

                // The only place the calculation date moves forward, so the new-day flag stays set
                // until a calculation gets this far.
                lastCalculationDate = tools.DateTimeNow().Date;
            }

            // Filtered by split only after the queue update, so the queue keeps the SIs of all
            // splits.
            doohSpotInstances = doohSpotInstances?.Where(x => x.Splits.Contains(splitNr)).ToList();

            // Must run before the priority filter, which reads the value stored for this
            // screen/split.
            UpdateCurrentPriorityOfSplit(
                currentSiId: currentSiId,
                siIdToBePlayed: siIdToBePlayed,
                playlistXml: playlistXml,
                screenNr: screenNr,
                splitNr: splitNr);

            doohSpotInstances = FilterSIsBasedOnPriorities(
                doohSIs: doohSpotInstances,
                screenNr: screenNr,
                splitNr: splitNr);

            // Conflict tags of the spot about to be played. Any candidate sharing at least one of
            // these tags is dropped.
            var currentConflictTags = GetCurrentConflictTags(
                siIdToBePlayed: siIdToBePlayed,
                udcSIs: udcSIs);

            doohSpotInstances = GetValidDoohSIsBasedOnConflictTagsOnly(
                siList: doohSpotInstances,
                currentConflictTags: currentConflictTags);

            // Stored for RecalculateNextSpot, which works on exactly this filtered list.
            tools.UpdateOrCreateDoohSiListInScreenSplit(
                doohSiListInScreenSplit: lastKnownValidDoohSIsForScreenSplit,
                doohSis: doohSpotInstances,
                screenNr: screenNr,
                splitNr: splitNr);

            return doohSpotInstances;
        }

        // Get next spot (if allowed) from available DOOH SIs.
        private (SpotInstanceCalculationResult, List<DoohSpotInstance>) GetNextDoohSpot(int screenNr, int splitNr, List<DoohSpotInstance> spotInstances, List<SiPlaybackInScreenSplit> siLastPlaybackList, List<LiveTag> activePlayerLiveTags, int currentSiId)
        {
            // Any failure of the decision engine is logged and treated as no spot, so the fallback
            // still runs instead of the call failing.
            try
            {
                if (!spotInstances.Any())
                {
                    return (null, new List<DoohSpotInstance>());
                }

                // An empty exclusion list is passed here, unlike the recalculation, which passes
                // the planned SI-ID.
                var (doohSpotInstance, possibleDoohSpotInstances)
                    = decisionEngine.CalculateNextSpot(
                        queue,
                        spotInstances,
                        screenNr,
                        splitNr,
                        siLastPlaybackList,
                        activePlayerLiveTags,
                        new List<string>(),
                        currentSiId);

                return (doohSpotInstance.ToSpotInstanceCalculationResult(), possibleDoohSpotInstances);
            }
            catch (Exception exception)
            {
                logger.LogError(
                    exception,
                    "Failed to calculate next DOOH spot for screen <{ScreenNr}>, split <{SplitNr}>.",
                    screenNr,
                    splitNr);

                return (null, new List<DoohSpotInstance>());
            }
        }

        /// <summary>
        /// Records the plan for a DOOH or ad serving result. Null results and fill-up results are
        /// ignored, so after a fill-up the stored plan stays null from the earlier reset.
        /// </summary>
        private void UpdateQueueAccordingToCalculatedSpot(
            int screenNr,
            int splitNr,
            List<SiPlaybackInScreenSplit> siLastPlaybackList,
            SpotInstanceCalculationResult nextSpot,
            List<DoohSpotInstance> spotInstances)
        {
            if (nextSpot?.SpotInstance?.SpotInstanceID == null)
            {
                return;
            }

            if (nextSpot.IsFillUp)
            {
                return;
            }

            // Moves the target time, then marks the spot as planned now, then stores the result.
            // RecalculateNextSpot later relies on all three when it undoes this plan.
            UpdateTargetTimeSpotInQueue(
                nextSiId: nextSpot.SpotInstance.SpotInstanceID,
                spotInstances: spotInstances,
                screenNr: screenNr);

            tools.UpdateOrCreateSiPlaybackInScreenSplit(
                lastSiPlayback: siLastPlaybackList,
                siId: Convert.ToInt32(nextSpot.SpotInstance.SpotInstanceID),
                screenNr: screenNr,
                splitNr: splitNr,
                lastPlayed: null,
                plannedFor: DateTime.Now);

            tools.UpdateOrCreateSiInScreenSplit(
                siInScreenSplit: lastCalculatedSIsForScreenSplit,
                siResult: nextSpot,
                screenNr: screenNr,
                splitNr: splitNr);

            logger.LogDebug(
                "Update last calculated SI for screen <{ScreenNr}> and split <{SplitNr}>: ID <{NextSpotInstanceId}>, Name <{NextSpotName}>.",
                screenNr,
                splitNr,
                nextSpot.SpotInstance.SpotInstanceID,
                nextSpot.SpotInstance.SpotInstanceID);
        }

        /// <summary>
        /// Returns null when no plan is stored for the screen/split, including after the reset at
        /// the start of each calculation.
        /// </summary>
        private SpotInstanceCalculationResult GetLastCalculatedSiForScreenSplit(int screenNr, int splitNr)
        {
            SpotInstanceCalculationResult result;

            try
            {
                result = lastCalculatedSIsForScreenSplit
                   .FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr)?.SI;
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "Failed to get last calculated SI-ID for screen <{ScreenNr}>, split <{SplitNr}>.",
                    screenNr,
                    splitNr);

                result = null;
            }

            return result;
        }

        /// <summary>
        /// Matches IDs ignoring case. Any failure returns null: a screen not seeded, an ID not in
        /// the queue, or an entry whose SI is null.
        /// </summary>
        private DoohSpotInstance GetSiFromQueue(int screenNr, string siId)
        {
            DoohSpotInstance result;

            try
            {
                result = queue.First(x => x.ScreenNr == screenNr).SiList.First(y => string.Equals(y.SI.SpotInstanceID, siId, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                logger.LogDebug("SI with id <{SpotInstanceId}> could not be found in queue for screen <{ScreenNr}>.", siId, screenNr);

                result = null;
            }

            return result;
        }

        /// <summary>
        /// Detects data changes by comparing the fresh list with the snapshot. The snapshot is a
        /// deep copy taken before enrichment, so playtimes and target times written later do not
        /// count as a change on the next call.
        /// </summary>
        private List<DoohSpotInstance> GetDoohSpotInstances(int screenNr, XmlElement playlistXml, List<UdcSpotInstance> udcSIs, ref bool dataChanged)
        {
            var doohSpotInstances = GetAllValidSIsInDoohPlaylists(
                screenNr: screenNr,
                playlistXml: playlistXml,
                udcSIs: udcSIs);

            logger.LogDebug(
                "Got {SpotInstancesCount} valid SIs based on UDC data: {@SpotInstanceIds}.",
                doohSpotInstances?.Count ?? 0,
                doohSpotInstances?.Select(x => x.SI.SpotInstanceID));

            if (!tools.CompareObjects(lastDoohSIs.First(x => x.ScreenNr == screenNr).SiList, doohSpotInstances))
            {
                logger.LogDebug("The UDC/playlist data changed.");
                dataChanged = true;
            }

            lastDoohSIs.First(x => x.ScreenNr == screenNr).SiList = doohSpotInstances.DeepCopy();

            return doohSpotInstances;
        }

        /// <summary>
        /// Only From and To are compared. Any difference from the last seen values, including null
        /// against a set value, marks the data as changed.
        /// </summary>
        private OperationTime GetOperationTimes(int screenNr, ref bool dataChanged)
        {
            var operationTime = tools.GetOperationTimeForScreenForDay(
                screenNr: screenNr,
                date: DateTime.Today);

            logger.LogDebug("Got operation time for screen <{ScreenNr}> for today.", screenNr);

            var lastOperationTimeForScreen = lastOperationTime.First(x => x.ScreenNr == screenNr);

            if (operationTime?.From != lastOperationTimeForScreen.OperationTime?.From
                || operationTime?.To != lastOperationTimeForScreen.OperationTime?.To)
            {
                logger.LogDebug("Operation time for screen <{ScreenNr}> for today changed.", screenNr);
                dataChanged = true;
            }

            lastOperationTimeForScreen.OperationTime = operationTime;

            return operationTime;
        }

        /// <summary>
        /// Sets instance fields that later steps of the same calculation read. The player locations
        /// fetched here are used only for the log entry.
        /// </summary>
        private List<UdcSpotInstance> GetUdcSIs(UdcData udcData)
        {
            if (udcData == null)
            {
                throw new ArgumentNullException(nameof(udcData));
            }

            var playerLocations = playerClient.GetPlayerLocations();

            logger.LogDebug("Got {PlayerLocationsCount} locations for player.", playerLocations?.Count ?? 0);

            var udcSpotInstances = udcData.SpotInstances;
            bufferPercentage = GetValidatedBufferPercentage(udcData.BufferPercentage);
            airTimeRatioPercent = udcData.AirTimeRatio;
            doohIsDeactivatedDateTimeRange.From = udcData.LocationCategoryProperties.DeactivatedFromDate;
            doohIsDeactivatedDateTimeRange.To = udcData.LocationCategoryProperties.DeactivatedToDate;

            logger.LogDebug(
                "Got {UdcSpotInstancesCount} SIs from UDC data and buffer percentage of {BufferPercentage}%.",
                udcSpotInstances?.Count,
                bufferPercentage);

            return udcSpotInstances;
        }

        /// <summary>
        /// Writes nothing when LogAddedSiProperties is off in config. Otherwise it writes one debug
        /// entry per SI.
        /// </summary>
        private void LogAddedSiProperties(List<DoohSpotInstance> spotInstances, int screenNr)
        {
            if (!config.DoohPlaybackService.LogAddedSiProperties)
            {
                return;
            }

            logger.LogDebug(
                "Added SI properties for screen <{ScreenNr}>:",
                screenNr);

            foreach (var si in spotInstances)
            {
                logger.LogDebug(
                    "ID: <{SpotInstanceId}>, name: <{SpotName}>, next target playback: <{NextTargetPlayback}>, cooldown period: <{CooldownPeriodMs}ms>, calculation priority: <{CalculationPriority}>",
                    si.SI.SpotInstanceID,
                    si.SI.SpotName,
                    si.NextTargetPlayback,
                    si.CoolDownPeriodMs,
                    si.CalculationPriority);
            }
        }

        /// <summary>
        /// Delegates the period check to playbackValidation and logs when DOOH is deactivated. Both
        /// GetNextSpot and the recalculation call this.
        /// </summary>
        private bool CheckIfDoohIsDeactivated()
        {
            var result = playbackValidation.CheckIfDoohIsDeactivated(doohIsDeactivatedDateTimeRange.From, doohIsDeactivatedDateTimeRange.To);

            if (result)
            {
                logger.LogInformation(
                    "DOOH feature is deactivated for the location according to UDC data: from <{FromDate}>, toUtc <{ToDate}>.",
                    doohIsDeactivatedDateTimeRange.From,
                    doohIsDeactivatedDateTimeRange.To);
            }

            return result;
        }

        /// <summary>
        /// Live tag SIs get a cool-down scaled by how playtimes left compare with time left.
        /// Example: valid period 10h with 5h left gives fraction 0.5. With 20 target playtimes, 10%
        /// buffer (22) and 11 left, the interval is 0.5, the factor 1.0 and the cool-down equals
        /// the base. With 22 left, the factor is 0.5 and the cool-down halves before clamping. Any
        /// other SI gets 0.
        /// </summary>
        private void AddCoolDownPeriodToSIs(List<DoohSpotInstance> spotInstances, int screenNr, OperationTime op)
        {
            try
            {
                foreach (var spotInstance in spotInstances)
                {
                    try
                    {
                        if (spotInstance.IsLiveTagSpot())
                        {
                            // Valid-to and valid-from are computed from the operation time, the
                            // deactivation period and now. The period is measured in time of day.
                            var siEndTime = spotInstance.GetSiValidToTime(op, doohIsDeactivatedDateTimeRange, DateTime.Now);
                            var remainingPeriod = siEndTime - DateTime.Now.TimeOfDay;

                            var siStartTime = spotInstance.GetSiValidFromTime(op, doohIsDeactivatedDateTimeRange, DateTime.Now);
                            var period = siEndTime - siStartTime;

                            if (remainingPeriod == null || period == null)
                            {
                                throw new Exception($"Invalid operands: remaining period <{remainingPeriod}>, period <{period}>.");
                            }

                            // A negative remaining time means today's valid window has ended. The
                            // SI gets int.MaxValue.
                            if (remainingPeriod < TimeSpan.Zero)
                            {
                                logger.LogDebug("Cool down calculation for SI <{SpotInstanceId}>: The play time is over.", spotInstance.SI.SpotInstanceID);
                                spotInstance.CoolDownPeriodMs = int.MaxValue;
                                continue;
                            }

                            // A window under one second would make the fraction meaningless, so
                            // the SI gets int.MaxValue instead of a computed cool-down.
                            if (period.Value.TotalSeconds < 1)
                            {
                                logger.LogDebug("Cool down calculation for SI <{SpotInstanceId}>: The available play time is {PeriodSeconds}s which is less than 1s.", spotInstance.SI.SpotInstanceID, period.Value.TotalSeconds);
                                spotInstance.CoolDownPeriodMs = int.MaxValue;
                                continue;
                            }

                            // Adds the buffer on top of the daily target. For example, 20 with 10%
                            // becomes 22.
                            var targetPlaytimes = spotInstance.TargetPlaytimesPerDay + (spotInstance.TargetPlaytimesPerDay * bufferPercentage) / 100;

                            var nextTargetPlaybackTime = GetSiFromQueue(screenNr, spotInstance.SI.SpotInstanceID)
                                ?.NextTargetPlayback;

                            var remainingPlaytimes = spotInstance.GetPlaytimesLeftToday(
                                nextTargetPlaybackTime,
                                bufferPercentage);

                            // A target of zero or less, or no playtimes left, gives int.MaxValue.
                            // That also avoids dividing by zero in the interval below.
                            if (targetPlaytimes <= 0)
                            {
                                logger.LogDebug("Cool down calculation for SI <{SpotInstanceId}>: the target playtimes is {TargetPlaytimes}.", spotInstance.SI.SpotInstanceID, targetPlaytimes);
                                spotInstance.CoolDownPeriodMs = int.MaxValue;
                                continue;
                            }

                            if (remainingPlaytimes <= 0)
                            {
                                logger.LogDebug("Cool down calculation for SI <{SpotInstanceId}>: the target playtimes for today of {TargetPlaytimes} is already reached.", spotInstance.SI.SpotInstanceID, targetPlaytimes);
                                spotInstance.CoolDownPeriodMs = int.MaxValue;
                                continue;
                            }

                            var fraction = remainingPeriod / period;
                            var nextPossiblePlaybackInterval = Convert.ToDouble(remainingPlaytimes) / targetPlaytimes;
                            var factor = fraction / nextPossiblePlaybackInterval;
                            var limitedFactor = LimitFactor(factor.Value);

                            // The clamped factor scales the configured base period.
                            // Convert.ToInt32 rounds the millisecond value to the nearest integer.
                            spotInstance.CoolDownPeriodMs = Convert.ToInt32(config.Dooh.CoolDownBasePeriodSeconds * 1000 * limitedFactor);

                            logger.LogDebug("Cool down calculation for SI <{SpotInstanceId}>: remaining period <{RemainingPeriod}>, period <{Period}>, remaining playtimes <{RemainingPlaytimes}>, target playtimes <{TargetPlaytimes}> -> factor <{Factor}> -> limited factor <{LimitedFactor}>.", spotInstance.SI.SpotInstanceID, remainingPeriod, period, remainingPlaytimes, targetPlaytimes, factor, limitedFactor);
                        }
                        else
                        {
                            // For SIs which are no live tag SIs, the cool down period should be set to 0 - independent from the target playtimes per day.
                            // Therefore SIs can select each other in an almost arbitrary order (except if any other criteria leads to exclusion).
                            spotInstance.CoolDownPeriodMs = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure for one SI falls back to the unscaled base period, and the
                        // loop continues with the next SI.
                        spotInstance.CoolDownPeriodMs = config.Dooh.CoolDownBasePeriodSeconds * 1000;

                        logger.LogError(
                            e,
                            "Failed to calculate cool down period for si <{SpotInstanceId}> (set to default value <{CoolDownBasePeriodMs}>ms).",
                            spotInstance?.SI?.SpotInstanceID,
                            spotInstance.CoolDownPeriodMs);
                    }
                }

                logger.LogDebug("Added cool down period to SIs.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to add cool down period to SIs.");

                throw;
            }
        }

        /// <summary>
        /// Clamps the factor between the configured minimum and maximum percentages divided by 100.
        /// For example, 50 and 200 keep the factor within 0.5 to 2.0.
        /// </summary>
        private double LimitFactor(double factor)
        {
            var minPercentage = Convert.ToDouble(config.Dooh.CoolDownPercentageMin) / 100;
            var maxPercentage = Convert.ToDouble(config.Dooh.CoolDownPercentageMax) / 100;

            if (factor < minPercentage)
            {
                return minPercentage;
            }

            if (factor > maxPercentage)
            {
                return maxPercentage;
            }

            return factor;
        }

        private List<DoohSpotInstance> GetValidDoohSIsBasedOnConflictTagsOnly(List<DoohSpotInstance> siList, List<int> currentConflictTags)
        {
            // Drops an SI when any of its conflict tags is in the current list. An empty current
            // list keeps every SI.
            return siList.Where(x => !x.ConflictTagIds.Any(currentConflictTags.Contains)).ToList();
        }

        /// <summary>
        /// SIs with live tags get Medium. Other SIs get Low unless their queue entry has a target
        /// time, the threshold has passed and DoohPriority equals 5; then they get High. If an SI
        /// fails, its priority is left as it was.
        /// </summary>
        private void AddCalculationPriorityToSIs(List<DoohSpotInstance> spotInstances, int screenNr, OperationTime op)
        {
            try
            {
                foreach (var spotInstance in spotInstances)
                {
                    try
                    {
                        if (spotInstance.LiveTags == null || spotInstance.LiveTags.Count == 0)
                        {
                            var nextTargetPlaybackTime = GetSiFromQueue(screenNr, spotInstance.SI.SpotInstanceID)
                                ?.NextTargetPlayback;
                            if (nextTargetPlaybackTime == null)
                            {
                                spotInstance.CalculationPriority = CalculationPriority.Low;
                                continue;
                            }

                            // The distance is the new next target minus the queue's target. When
                            // the new target is null, it is the valid-to time minus the queue
                            // target's time of day.
                            var distanceSiNextTargetPlayback = spotInstance.NextTargetPlayback == null
                                ? spotInstance.GetSiValidToTime(op, doohIsDeactivatedDateTimeRange, DateTime.Now) -
                                  nextTargetPlaybackTime.Value.TimeOfDay
                                : spotInstance.NextTargetPlayback - nextTargetPlaybackTime.Value;

                            // The threshold is today's date plus the queue target's time of day
                            // plus the distance. Example: queue target 10:00 and new target 10:15
                            // give a threshold of 10:15 today, so High from 10:15 on.
                            if (DateTime.Now >= DateTime.Today.AddTicks(nextTargetPlaybackTime.Value.TimeOfDay.Ticks)
                                                                .AddTicks(distanceSiNextTargetPlayback.Value.Ticks)
                                && spotInstance.DoohPriority == 5)
                            {
                                spotInstance.CalculationPriority = CalculationPriority.High;
                                continue;
                            }

                            spotInstance.CalculationPriority = CalculationPriority.Low;
                            continue;
                        }

                        spotInstance.CalculationPriority = CalculationPriority.Medium;
                    }
                    catch (Exception e)
                    {
                        logger.LogError(
                            e,
                            "Failed to determine calculation priority for SI <{SpotInstanceId}> in screen <{ScreenNr}>.",
                            spotInstance?.SI?.SpotInstanceID,
                            screenNr);
                    }
                }

                logger.LogDebug("Added calculation priority to SIs.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to add calculation priority to SIs.");

                throw;
            }
        }

        /// <summary>
        /// Takes the priority of the spot to be played when it is not a DOOH spot, otherwise that
        /// of the current spot when it is not. When both are DOOH spots, the stored value stays
        /// unchanged.
        /// </summary>
        private void UpdateCurrentPriorityOfSplit(int currentSiId, int siIdToBePlayed, XmlElement playlistXml, int screenNr, int splitNr)
        {
            try
            {
                if (!tools.SiIsDoohSpot(
                        siId: siIdToBePlayed,
                        playlistXml: playlistXml,
                        doohAttributeName: config.DoohPlaybackService.DoohBlockAttributeName,
                        doohAttributeValue: config.DoohPlaybackService.DoohBlockAttributeValue))
                {
                    // Both branches replace the stored priority for this screen/split. A split
                    // seen for the first time gets its entry here.
                    tools.UpdateOrCreatePrioOfScreenSplit(
                          prioOfScreenSplit: prioOfScreenSplit,
                          prio: tools.GetPrioOfSi(siId: siIdToBePlayed, playlistXml: playlistXml),
                          screenNr: screenNr,
                          splitNr: splitNr);
                }
                else if (!tools.SiIsDoohSpot(
                        siId: currentSiId,
                        playlistXml: playlistXml,
                        doohAttributeName: config.DoohPlaybackService.DoohBlockAttributeName,
                        doohAttributeValue: config.DoohPlaybackService.DoohBlockAttributeValue))
                {
                    tools.UpdateOrCreatePrioOfScreenSplit(
                        prioOfScreenSplit: prioOfScreenSplit,
                        prio: tools.GetPrioOfSi(siId: currentSiId, playlistXml: playlistXml),
                        screenNr: screenNr,
                        splitNr: splitNr);
                }


            }
            catch (Exception e)
            {
                logger.LogError(
                    e,
                    "Failed to update current priority of screen <{ScreenNr}>, split <{SplitNr}>.",
                    screenNr,
                    splitNr);

                throw;
            }
        }

        private List<int> GetCurrentConflictTags(int siIdToBePlayed, List<UdcSpotInstance> udcSIs)
        {
            // An SI-ID not found in the UDC data, or one without conflict tags, gives an empty
            // list, so no candidate is dropped for conflicts.
            var tags = udcSIs.FirstOrDefault(x => x.SiId == siIdToBePlayed)?.ConflictTagIds
                ?? new List<int>();

            logger.LogDebug("Current conflict tags (SI <{ToBePlayedSpotInstanceId}>): <{@Tags}>.", siIdToBePlayed, tags);

            return tags;
        }

        /// <summary>
        /// DOOH and ad serving spots always allow injection. For any other spot, the
        /// allowSpotInjection attribute of the SI element's grandparent decides. A missing
        /// attribute gives false, and text that is neither true nor false throws FormatException.
        /// </summary>
        private bool CheckIfSpotInjectionAllowed(XmlNode playlistXml, int siIdToBePlayed)
        {
            // An ID below 1 throws instead of returning false, so GetNextSpot fails rather than
            // returning no spot.
            if (siIdToBePlayed < 1)
            {
                throw new Exception("SIID to be played is < 1.");
            }

            if (tools.SiIsDoohSpot(siIdToBePlayed, playlistXml, config.DoohPlaybackService.DoohBlockAttributeName, config.DoohPlaybackService.DoohBlockAttributeValue))
            {
                logger.LogDebug("Spot injection allowed because spot to be played is a DOOH spot.");

                return true;
            }

            if (adServingSpotService.SpotIsAdServingSpot(siIdToBePlayed))
            {
                logger.LogDebug("Spot injection allowed because spot to be played is an ad serving spot.");

                return true;
            }

            // The XPath is built from the integer ID and returns the first SI element in the
            // document with that spotInstanceID.
            var siToBePlayed = playlistXml.SelectSingleNode($"//SI[@spotInstanceID='{siIdToBePlayed}']");

            if (siToBePlayed == null)
            {
                throw new Exception(
                    $"SI to be played with ID <{siIdToBePlayed}> could not be found in the playlist.xml.");
            }

            var parent = siToBePlayed.SelectSingleNode("../..");

            var allowSpotInjection = Convert.ToBoolean(parent?.Attributes?["allowSpotInjection"]?.Value);

            logger.LogDebug("AllowSpotInjection: <{AllowSpotInjection}>", allowSpotInjection);

            return allowSpotInjection;
        }

        /// <summary>
        /// Returns a list of valid SIs in various steps:
        /// 1. Filter SIs based on the screens categories.
        /// 2. Get a list with DoohSpotInstance.
        /// 3. Get remaining valid DOOH SIs in playlist.xml.
        /// </summary>
        /// <param name="udcSIs"> UDC data. </param>
        /// <param name="playlistXml"> playlist.xml. </param>
        /// <param name="screenNr"> Screen number. </param>
        /// <returns> List of valid SIs. </returns>
        private List<DoohSpotInstance> GetAllValidSIsInDoohPlaylists(int screenNr, XmlNode playlistXml, List<UdcSpotInstance> udcSIs)
        {
            // Filtering starts from the full UDC list. The unfiltered list is also passed on to
            // GetDoohSIs as lookup data for building each DOOH SI.
            var siListUdcSIs = GetSIsBasedOnScreenCategories(
                screenNr: screenNr,
                udcSpotInstances: udcSIs,
                playlistXml: playlistXml);

            var siListUdcSIsToDoohSpot = GetSIsBasedOnUdcData(udcSIs: siListUdcSIs);

            return GetDoohSIs(
                siList: siListUdcSIsToDoohSpot,
                udcSIs: udcSIs,
                playlistXml: playlistXml);
        }

        /// <summary>
        /// Keeps a UDC SI only if it has a PS block in the playlist and passes the category group
        /// check for the player's locations and this screen's categories. A failure is logged and
        /// rethrown, which ends the whole calculation.
        /// </summary>
        private List<UdcSpotInstance> GetSIsBasedOnScreenCategories(int screenNr, List<UdcSpotInstance> udcSpotInstances, XmlNode playlistXml)
        {
            try
            {
                var playerLocations = playerClient.GetPlayerLocations();
                var screenCatIds = playerClient.GetScreenCategoryIds(screenNr);
                var siList = new List<UdcSpotInstance>();

                foreach (var udcSi in udcSpotInstances)
                {
                    var psBlock = udcSi.GetPsBlock(playlistXml);

                    if (psBlock == null)
                    {
                        continue;
                    }

                    var catCheckResult = CategoryCheck.CheckCategoryGroups(
                        si: udcSi,
                        playerLocations: playerLocations,
                        screenCategories: screenCatIds,
                        psBlock: psBlock);

                    if (!catCheckResult)
                    {
                        continue;
                    }

                    siList.Add(udcSi);
                }

                return siList;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to filter SIs based on screen categories.");

                throw;
            }
        }

        /// <summary>
        /// A failure or a null result for one SI only skips that SI. The output therefore never
        /// contains more SIs than the input list.
        /// </summary>
        private List<DoohSpotInstance> GetDoohSIs(List<DoohSpotInstance> siList, List<UdcSpotInstance> udcSIs, XmlNode playlistXml)
        {
            try
            {
                var result = new List<DoohSpotInstance>();

                foreach (var si in siList)
                {
                    try
                    {
                        // Only the ID of each input entry is read. The rest of the DOOH SI is
                        // built from the playlist XML and the UDC list.
                        var spotInstance = tools.GetDoohSpotInstanceFromPlaylistXml(
                            siId: Convert.ToInt32(si.SI.SpotInstanceID),
                            udcSIs: udcSIs,
                            playlistXml: playlistXml,
                            doohAttributeName: config.DoohPlaybackService.DoohBlockAttributeName,
                            doohAttributeValue: config.DoohPlaybackService.DoohBlockAttributeValue);

                        if (spotInstance != null)
                        {
                            result.Add(spotInstance);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Failed to create DOOH SI for SI <{SpotInstanceId}>.", si?.SI?.SpotInstanceID);
                    }
                }

                logger.LogDebug("Got {SpotInstancesCount} valid DOOH SIs: {@SpotInstanceIds}.", result.Count, result.Select(x => x.SI.SpotInstanceID));

                return result;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get DOOH SIs.");

                throw;
            }
        }

        private List<DoohSpotInstance> GetSIsBasedOnUdcData(List<UdcSpotInstance> udcSIs)
        {
            try
            {
                // Builds lightweight DOOH SIs straight from the UDC fields, with today's target
                // playtimes taken from the per-day values.
                var doohSpotInstances = udcSIs.Select(z => new DoohSpotInstance
                {
                    SI = new SpotInstance
                    {
                        SpotInstanceID = z.SiId.ToString()
                    },
                    TargetPlaytimesPerDay = z.TargetPlaytimesPerDay.GetPlaytimesForToday(),
                    FrequencyIntervalSec = z.TargetPlaytimesSec,
                    ShareOfVoicePercentage = z.TargetPlaytimesPercent,
                    ConflictTagIds = z.ConflictTagIds,
                    DoohPriority = z.DoohPriority
                }).ToList();

                logger.LogDebug("Got {SpotInstancesCount} valid DOOH SIs (validated UDC data): {@SpotInstanceIds}.", doohSpotInstances.Count, doohSpotInstances.Select(x => x.SI.SpotInstanceID));

                return doohSpotInstances;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get SIs based on UDC data.");

                throw;
            }
        }

        /// <summary>
        /// Keeps SIs whose priority is at least the split's current priority. If the split has no
        /// priority entry yet, First throws and the unfiltered list is returned.
        /// </summary>
        private List<DoohSpotInstance> FilterSIsBasedOnPriorities(List<DoohSpotInstance> doohSIs, int screenNr, int splitNr)
        {
            try
            {
                var currentSplitPriority = prioOfScreenSplit.First(x => x.ScreenNr == screenNr && x.SplitNr == splitNr).Prio;
                var result = doohSIs.Where(x => x.Priority >= currentSplitPriority).ToList();

                logger.LogDebug("Number of DOOH SIs with priority >= priority of current spot: <{SpotInstancesWithValidPriorityCount}>.", result.Count);

                return result;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to process spot priorities.");

                return doohSIs;
            }
        }

        /// <summary>
        /// A failure for a single SI is handled in AddPlaytimeToSi, so only an error outside it
        /// reaches the catch here.
        /// </summary>
        private void AddPlaytimesToSIs(List<DoohSpotInstance> doohSIs, int screenNr)
        {
            try
            {
                foreach (var doohSi in doohSIs)
                {
                    AddPlaytimeToSi(
                        doohSi: doohSi,
                        screenNr: screenNr);
                }

                logger.LogDebug("Added playtimes to SIs.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to add playtimes to SIs.");

                throw;
            }
        }

        private void AddPlaytimeToSi(DoohSpotInstance doohSi, int screenNr)
        {
            try
            {
                // A new scope per SI means the scoped reporting service is created and disposed
                // for each SI.
                using var scope = serviceProvider.CreateScope();

                var playtimeReporter =
                    scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();

                // Counts today's actual playbacks of this SI on this screen, excluding fill-up
                // playbacks. On failure PlaytimesToday keeps its previous value.
                var playtimes = playtimeReporter.GetActualNonFillUpDoohPlaytimesForSiAndDay(
                    spotInstanceId: Convert.ToInt32(doohSi.SI.SpotInstanceID),
                    screenNr: screenNr,
                    date: DateTime.Today);

                logger.LogDebug("SI {SpotInstanceId} was played back {Playtimes} times today.",
                    doohSi.SI.SpotInstanceID, playtimes);

                doohSi.PlaytimesToday = playtimes;
            }
            catch (Exception e)
            {
                logger.LogError(
                    e,
                    "Failed to add playtimes from stats.db for SI <{SpotInstanceId}>.",
                    doohSi.SI?.SpotInstanceID);
            }
        }

        /// <summary>
        /// Precedence: the configured buffer if it is zero or more, otherwise the UDC value if it
        /// is zero or more, otherwise the fallback. Example: config -1 and UDC 15 give 15. Config
        /// -1 and UDC -1 give the fallback.
        /// </summary>
        private int GetValidatedBufferPercentage(int udcBufferPercentage)
        {
            var percentage = config.DoohPlaybackService.DoohFallbackBufferPercentage;

            if (config.DoohPlaybackService.DoohBufferPercentage >= 0)
            {
                percentage = config.DoohPlaybackService.DoohBufferPercentage;
            }
            else
            {
                if (udcBufferPercentage >= 0)
                {
                    percentage = udcBufferPercentage;
                }
            }

            return percentage;
        }

        /// <summary>
        /// Any failure for one SI is handled inside CalculateNextTargetPlaybackForSi, so the loop
        /// covers every SI.
        /// </summary>
        private void AddNextTargetPlaybackToSIs(List<DoohSpotInstance> doohSIs, int screenNr, OperationTime op)
        {
            try
            {
                foreach (var si in doohSIs)
                {
                    CalculateNextTargetPlaybackForSi(
                        si: si,
                        op: op,
                        screenNr: screenNr);
                }

                logger.LogDebug("Added next target playback times to SIs.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to add next target playback times to SIs.");

                throw;
            }
        }

        private void CalculateNextTargetPlaybackForSi(DoohSpotInstance si, OperationTime op, int screenNr)
        {
            try
            {
                logger.LogDebug("Calc next target playback for si <{SpotInstanceId}>.", si.SI.SpotInstanceID);

                if (config.DoohPlaybackService.LogAddedSiProperties)
                {
                    logger.LogDebug("SI details: <{@SpotInstance}>.", si);
                }

                logger.LogDebug("DOOH SI type <{SpotInstanceType}>.", si.GetDoohSiType());

                // Both values come from the queue before the new calculation. The interval
                // calculated on an earlier call is therefore handed to the calculator again.
                var nextTargetPlaybackTime = GetSiFromQueue(screenNr, si.SI.SpotInstanceID)?.NextTargetPlayback;
                si.InitiallyCalculatedInterval = GetSiFromQueue(screenNr, si.SI.SpotInstanceID)?.InitiallyCalculatedInterval;

                // Resolved from the root provider on every call, not from a per-SI scope as for
                // the playtimes.
                var nextTargetPlaybackService = serviceProvider.GetRequiredService<INextTargetPlaybackCalculator>();

                nextTargetPlaybackService.SetNextTargetPlayback(
                    si,
                    nextTargetPlaybackTime,
                    op,
                    bufferPercentage,
                    airTimeRatioPercent,
                    config.DoohPlaybackService.FallbackSovSpotLengthSeconds,
                    config.DoohPlaybackService.RandomizedStartingFactor,
                    doohIsDeactivatedDateTimeRange);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to calculate next target playback for SI <{SpotInstanceID}>.", si.SI.SpotInstanceID);

                // A failed SI gets a null target. The calculation priority step then measures its
                // distance from the SI's valid-to time.
                si.NextTargetPlayback = null;
            }
        }

        private void UpdateTargetTimeSpotInQueue(string nextSiId, List<DoohSpotInstance> spotInstances, int screenNr)
        {
            // At this point the current target playback time of the queue/at-hand spot is put to the last calculated play back time. This is important because the current target playback time from the queue/at-hand spot, is assigned to the last calculated but is only being played back the next time through the main loop.
            var siAtHand = GetSiFromQueue(screenNr, nextSiId);
            // The new target time is taken from the fresh candidate list, matched by ID ignoring
            // case.
            var siUpdated = spotInstances.FirstOrDefault(x => string.Equals(x?.SI?.SpotInstanceID, nextSiId, StringComparison.OrdinalIgnoreCase));

            // Nothing changes when the spot is not in the queue or not among the candidates, as
            // happens for fill-up spots.
            if (siAtHand == null || siUpdated == null)
            {
                return;
            }

            // Example: with a queue target of 10:00 and a fresh target of 10:05, the entry saves
            // 10:00 as last calculated and moves to 10:05. A later replacement can then put 10:00
            // back.
            siAtHand.LastCalculatedTargetPlayback = siAtHand.NextTargetPlayback;
            siAtHand.NextTargetPlayback = siUpdated.NextTargetPlayback;

            try
            {
                logger.LogDebug("Si <{SpotInstanceId}> last calculated target playback is saved as <{LastCalculatedTargetPlayback}> in queue.", siAtHand.SI.SpotInstanceID, siAtHand.LastCalculatedTargetPlayback);
                logger.LogDebug("Si <{SpotInstanceId}> next target playback is saved as <{NextTargetPlayback}> in queue.", siAtHand.SI.SpotInstanceID, siAtHand.NextTargetPlayback);

                logger.LogInformation("Set new target playback time to <{NextTargetPlayback}> for SI <{SpotInstanceId}>.", siAtHand.NextTargetPlayback, siAtHand.SI?.SpotInstanceID);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to log new target playback time for SI <{SpotInstanceId}>.", siAtHand.SI?.SpotInstanceID);
            }
        }

        /// <summary>
        /// Both spots are looked up in the queue, so spots outside it count as null. The plan is
        /// kept when both IDs and both fill-up flags match. Otherwise a live tag spot on either
        /// side causes a replacement, and anything else keeps the plan. Example: a fill-up plan
        /// against a non-live-tag DOOH result is kept.
        /// </summary>
        private bool ShouldPlannedSpotBeReplaced(int screenNr, SpotInstanceCalculationResult previouslyPlannedSpotResult, SpotInstanceCalculationResult recalculatedSpotResult)
        {
            var previouslyPlannedSpot = GetSiFromQueue(screenNr, previouslyPlannedSpotResult?.SpotInstance?.SpotInstanceID);
            var recalculatedSpot = GetSiFromQueue(screenNr, recalculatedSpotResult?.SpotInstance?.SpotInstanceID);

            // Two spots that are both missing from the queue compare equal here. They are then
            // told apart only by their fill-up flags.
            if (string.Equals(
                    previouslyPlannedSpot?.SI?.SpotInstanceID,
                    recalculatedSpot?.SI?.SpotInstanceID,
                    StringComparison.OrdinalIgnoreCase)
                && previouslyPlannedSpotResult?.IsFillUp == recalculatedSpotResult?.IsFillUp)
            {
                logger.LogDebug("The recalculation results into the same spot as last calculation i.e. no spot replacement required.");

                return false;
            }

            if (recalculatedSpot != null && recalculatedSpot.IsLiveTagSpot())
            {
                logger.LogDebug("The recalculated spot <{RecalculatedSiId}> is a live tags spot and would replace the previously planned spot <{PreviouslyPlannedSiId}>.",
                    recalculatedSpot.SI?.SpotInstanceID,
                    previouslyPlannedSpot?.SI?.SpotInstanceID);

                return true;
            }

            if (previouslyPlannedSpot != null && previouslyPlannedSpot.IsLiveTagSpot())
            {
                logger.LogDebug("The recalculated spot is <{RecalculatedSiId}> and would replace the previously planned live tags spot <{PreviouslyPlannedSiId}>.",
                    recalculatedSpot?.SI?.SpotInstanceID,
                    previouslyPlannedSpot.SI?.SpotInstanceID);

                return true;
            }

            logger.LogDebug("The previously planned spot <{PreviouslyPlannedSiId}> would not be replaced by the recalculated spot <{RecalculatedSiId}>.",
                previouslyPlannedSpot?.SI?.SpotInstanceID,
                recalculatedSpot?.SI?.SpotInstanceID);

            return false;
        }
    }
}

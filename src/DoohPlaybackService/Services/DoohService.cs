/*
 * Runs as a hosted background service that defines its MQTT topics and handlers, starts the MQTT
 * client, then every MqttTopicsUpdateSec seconds subscribes topics of newly found DOOH splits and
 * prunes old live-tag snapshots. Incoming messages are routed by topic to one handler each. Spot
 * start calculates and publishes the next spot, and spot end records the last playback, saves DOOH
 * play time and reports to ad serving. Live-tag changes are throttled and then recalculate planned
 * spots for every split whose state allows updates. Per-split lists are guarded by
 * calculationLock, while subscriptionTopics is locked on itself because both the update loop and
 * the message handlers touch it.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.Mqtt;
using DoohPlaybackService.DTOs.Mqtt.Torrivia;
using DoohPlaybackService.Exceptions;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.BusinessLogic.AdServing;
using DoohPlaybackService.Interfaces.BusinessLogic.Torrivia;
using DoohPlaybackService.Interfaces.Communication.Mqtt;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Interfaces.Utilities;
using DoohPlaybackService.Utilities;

namespace DoohPlaybackService.Services;

/// <summary>
///     The add-on's main loop: receives the player's spot events over MQTT and publishes the planned DOOH spots.
/// </summary>
public class DoohService : BackgroundService
{
    private readonly ILogger<DoohService> logger;
    private readonly Config config;
    private readonly ITools tools;
    private readonly IJsonService jsonService;
    private readonly IMqttTopics mqttTopics;
    private readonly IMqttClientWrapper mqttClient;
    private readonly ISpotCalculator spotCalculator;
    private readonly IUdcService udcService;
    private readonly IAdServingReportingService adServingReportingService;
    private readonly ITorriviaHandler torriviaHandler;
    private readonly IServiceProvider serviceProvider;

    /// <summary>
    /// Guards the per-split lists, activePlayerLiveTags and liveTagsThrottlingActive, which message
    /// handlers and the throttled recalculation task share.
    /// </summary>
    private readonly object calculationLock = new();
    /// <summary>
    /// Topic-to-callback table, read by GetSubscription and extended by
    /// SubscribeTopicsOfNewSplitsAsync, both under a lock on this list.
    /// </summary>
    private readonly List<SubscriptionTopic> subscriptionTopics = new();
    /// <summary>
    /// Plain topic strings, used to start the client and to detect already known splits by their
    /// spot-start topic.
    /// </summary>
    private readonly List<string> subscribedTopics = new();
    /// <summary>
    /// SI the player announced as next, per screen and split, passed to the calculator on spot
    /// start.
    /// </summary>
    private readonly List<SiIdInScreenSplit> siIdsToBePlayed = new();
    /// <summary>
    /// SI currently playing per screen and split, used as currentSiId when recalculating after live
    /// tags.
    /// </summary>
    private readonly List<SiIdInScreenSplit> currentSiIds = new();
    /// <summary>
    /// Last finish time per SI, screen and split, set on spot end and given to the calculator.
    /// </summary>
    private readonly List<SiPlaybackInScreenSplit> siLastPlaybackList = new();
    /// <summary>
    /// Per-split flags for calculated spot and spot-will-end-soon; RecalculatePlannedSpots only
    /// visits states whose AllowSpotUpdates is true.
    /// </summary>
    private readonly List<CalculationStateOfScreenSplit> calculationStates = new();
    /// <summary>
    /// Replaced by a new list on each live-tags message rather than edited here, so a reference
    /// copied under the lock stays a consistent set.
    /// </summary>
    private List<LiveTag> activePlayerLiveTags = new();
    /// <summary>
    /// True while a delayed recalculation is pending, so further live-tag messages only update the
    /// tags.
    /// </summary>
    private bool liveTagsThrottlingActive;
    /// <summary>
    /// Sequence number handed to each published planned spot, incremented atomically.
    /// </summary>
    private int iteration;

    public DoohService(
        ILogger<DoohService> logger,
        IOptionsMonitor<Config> config,
        ITools tools,
        IJsonService jsonService,
        IMqttTopics mqttTopics,
        IMqttClientWrapper mqttClient,
        ISpotCalculator spotCalculator,
        IUdcService udcService,
        IAdServingReportingService adServingReportingService,
        ITorriviaHandler torriviaHandler,
        IServiceProvider serviceProvider)
    {
        this.logger = logger;
        this.config = config.CurrentValue;
        this.tools = tools;
        this.jsonService = jsonService;
        this.mqttTopics = mqttTopics;
        this.mqttClient = mqttClient;
        this.spotCalculator = spotCalculator;
        this.udcService = udcService;
        this.adServingReportingService = adServingReportingService;
        this.torriviaHandler = torriviaHandler;
        this.serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Topics are defined before StartAsync because the client subscribes subscribedTopics and
    /// OnMessageReceived looks callbacks up in subscriptionTopics.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Started hosted service <{Name}>.", nameof(DoohService));

        mqttTopics.DefineTopicsAndCallbacks(config.DoohPlaybackService, subscriptionTopics, OnSpotWillEndSoon,
            OnPlannedSpotsResponse, OnSpotEnd, OnSpotToBePlayed, OnPlannedSpots, OnSpotStart, OnLiveTags,
            OnLiveTagSnapshots);
        subscribedTopics.AddRange(subscriptionTopics.Select(x => x.SubscribedTopic));

        await mqttClient.StartAsync(OnMessageReceived, config.Common.MqttHost, config.Common.MqttPort, subscribedTopics, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first split scan runs one interval after start;
                // cancellation during it ends the loop via the OperationCanceledException branch.
                await Task.Delay(TimeSpan.FromSeconds(config.DoohPlaybackService.MqttTopicsUpdateSec), stoppingToken);
                await SubscribeTopicsOfNewSplitsAsync(stoppingToken);
                torriviaHandler.CleanupOldLiveTagsSnapshots();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                // Any other failure is logged and the loop goes on with the next interval.
                logger.LogError(e, "Failed to update MQTT topics.");
            }
        }

        logger.LogInformation("Hosted service <{Name}> was terminated by cancellation token.", nameof(DoohService));
    }

    /// <summary>
    /// Only screens 1 and 2 are scanned, and a split counts as known once its substituted
    /// spot-start topic is in subscribedTopics, so each split is added once. E.g. screen 2, split 3
    /// with an unseen topic gets its topics built, merged and then subscribed one by one.
    /// </summary>
    private async Task SubscribeTopicsOfNewSplitsAsync(CancellationToken ct)
    {
        for (var screenNr = 1; screenNr <= 2; screenNr++)
        {
            foreach (var splitNr in tools.GetDoohSplits(screenNr))
            {
                var spotStartTopic = tools.SubstituteScreenAndSplitNr(config.DoohPlaybackService.MqttTopicSpotStart, screenNr, splitNr);
                if (subscribedTopics.Contains(spotStartTopic))
                {
                    continue;
                }

                logger.LogInformation("New DOOH split found: screen <{ScreenNr}>, split <{SplitNr}>.", screenNr, splitNr);
                var newTopics = new List<SubscriptionTopic>();
                mqttTopics.AddTopicsForSplit(config.DoohPlaybackService, newTopics, OnSpotWillEndSoon, OnPlannedSpotsResponse,
                    OnSpotEnd, OnSpotToBePlayed, OnPlannedSpots, OnSpotStart, screenNr, splitNr);

                // Topics enter the table before subscribing, so a callback exists by the time the
                // broker delivers on that topic.
                lock (subscriptionTopics)
                {
                    subscriptionTopics.AddRange(newTopics);
                    subscribedTopics.AddRange(newTopics.Select(x => x.SubscribedTopic));
                }

                foreach (var topic in newTopics)
                {
                    await mqttClient.SubscribeMqttTopicAsync(topic.SubscribedTopic, ct);
                }
            }
        }
    }

    /// <summary>
    /// Every MQTT message enters here; a topic without a subscription is silently ignored, and
    /// handler exceptions are logged so they stay out of the MQTT client.
    /// </summary>
    private void OnMessageReceived(MqttMessage message)
    {
        var subscription = GetSubscription(message.Topic);

        if (config.DoohPlaybackService.LogMqttMessagesAtDebugLevel)
        {
            logger.LogDebug("Received MQTT message on topic <{Topic}>: <{Payload}>.", message.Topic, message.Payload);
        }

        try
        {
            subscription?.CallbackMethod?.Invoke(message);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to handle MQTT message of topic <{Topic}>.", message.Topic);
        }
    }

    private void OnSpotToBePlayed(MqttMessage message)
    {
        var payload = jsonService.Deserialize<MqttSpotEventPayload>(message.Payload);
        // A missing payload or spot yields SI 0, which is stored like any other id.
        var siId = payload?.Data?.Spot?.SpotInstanceId ?? 0;
        var (screenNr, splitNr) = GetScreenAndSplitNr(message.Topic);

        lock (calculationLock)
        {
            tools.UpdateOrCreateSiIdInScreenSplit(siIdsToBePlayed, siId, screenNr, splitNr);
        }

        logger.LogInformation("Spot to be played on screen <{ScreenNr}>, split <{SplitNr}>: SI <{SpotInstanceId}>.", screenNr, splitNr, siId);
    }

    private void OnSpotStart(MqttMessage message)
    {
        var spotStarted = SpotStarted.FromMqttSpotStartedPayload(message.Payload);
        var currentSiId = spotStarted?.SpotInstanceID ?? 0;
        var (screenNr, splitNr) = GetScreenAndSplitNr(message.Topic);
        logger.LogInformation("Spot started on screen <{ScreenNr}>, split <{SplitNr}>: SI <{SpotInstanceId}>.", screenNr, splitNr, currentSiId);

        lock (calculationLock)
        {
            tools.UpdateOrCreateSiIdInScreenSplit(currentSiIds, currentSiId, screenNr, splitNr);
            // Both flags are cleared for the new spot; the calculated flag is set again after
            // publishing below.
            tools.UpdateOrCreateCalculationStateOfScreenSplit(calculationStates, false, false, screenNr, splitNr);
        }

        // The ad-serving start report is awaited synchronously before any calculation and also
        // runs for sync followers.
        adServingReportingService.ReportSpotStartedAsync(currentSiId, CancellationToken.None).GetAwaiter().GetResult();

        // Sync followers keep state and report, but never calculate or publish their own next
        // spot.
        if (tools.SplitIsSyncFollower(message.Topic))
        {
            logger.LogDebug("Screen <{ScreenNr}>, split <{SplitNr}> is a sync follower: no spot is calculated.", screenNr, splitNr);
            return;
        }

        lock (calculationLock)
        {
            // This is 0 when the player announced nothing for this split.
            var siIdToBePlayed = siIdsToBePlayed.FirstOrDefault(x => x.ScreenNr == screenNr && x.SplitNr == splitNr)?.SiId ?? 0;
            var nextSpot = spotCalculator.GetNextSpot(screenNr, splitNr, currentSiId, siIdToBePlayed, siLastPlaybackList, activePlayerLiveTags);
            // The lookup is not null-checked because the message reached this handler through the
            // same lookup in OnMessageReceived.
            var publishTopic = GetSubscription(message.Topic).PublishTopic;

            // Publishing and setting the flag inside the lock keep a throttled recalculation from
            // interleaving with this split's calculation.
            PublishPlannedSpot(publishTopic, nextSpot);
            tools.UpdateOrCreateCalculationStateOfScreenSplit(calculationStates, true, null, screenNr, splitNr);
        }
    }

    private void OnSpotWillEndSoon(MqttMessage message)
    {
        var (screenNr, splitNr) = GetScreenAndSplitNr(message.Topic);

        lock (calculationLock)
        {
            // Only the will-end-soon flag is set; the calculated flag is passed as null.
            tools.UpdateOrCreateCalculationStateOfScreenSplit(calculationStates, null, true, screenNr, splitNr);
        }

        logger.LogDebug("Spot will end soon on screen <{ScreenNr}>, split <{SplitNr}>: no more spot updates.", screenNr, splitNr);
    }

    private void OnSpotEnd(MqttMessage message)
    {
        var spotEnded = SpotEnded.FromMqttSpotEndedPayload(message.Payload);
        // An unparseable payload is neither recorded nor reported.
        if (spotEnded == null)
        {
            logger.LogWarning("Spot end without spot information received on topic <{Topic}>.", message.Topic);
            return;
        }

        var (screenNr, splitNr) = GetScreenAndSplitNr(message.Topic);
        logger.LogInformation("Spot ended on screen <{ScreenNr}>, split <{SplitNr}>: SI <{SpotInstanceId}>.", screenNr, splitNr, spotEnded.SpotInstanceID);

        lock (calculationLock)
        {
            // The finish time becomes the last playback, and plannedFor is passed as null.
            tools.UpdateOrCreateSiPlaybackInScreenSplit(siLastPlaybackList, spotEnded.SpotInstanceID, screenNr, splitNr, spotEnded.FinishTime, null);
        }

        // Play time is saved only for SIs the playlist marks as DOOH, while the ad-serving end
        // report below runs for every ended spot.
        if (IsDoohSpot(spotEnded.SpotInstanceID, screenNr))
        {
            SaveDoohPlaytime(spotEnded, screenNr);
        }

        adServingReportingService.ReportSpotEndedAsync(spotEnded.ToAdServingPlaytime(screenNr), CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Live-tag handling is throttled: the first message of a burst schedules one recalculation
    /// after LiveTagsThrottlingMs, and later ones only replace the tags. E.g. with 500 ms, messages
    /// at 0, 100 and 400 ms give one recalculation at about 500 ms using the 400 ms tags.
    /// </summary>
    private void OnLiveTags(MqttMessage message)
    {
        var payload = jsonService.Deserialize<LiveTagsPayload>(message.Payload);

        lock (calculationLock)
        {
            activePlayerLiveTags = payload?.Data?.LiveTags ?? new List<LiveTag>();

            if (liveTagsThrottlingActive)
            {
                return;
            }

            liveTagsThrottlingActive = true;
        }

        // This task is fire-and-forget without a cancellation token. RecalculatePlannedSpots
        // catches its own exceptions and clears the flag, so the next message can schedule again.
        _ = Task.Run(async () =>
        {
            await Task.Delay(config.DoohPlaybackService.LiveTagsThrottlingMs);
            RecalculatePlannedSpots();
        });
    }

    private void OnLiveTagSnapshots(MqttMessage message)
    {
        var snapshot = jsonService.Deserialize<LiveTagsSnapshot>(message.Payload);
        if (snapshot == null)
        {
            return;
        }

        // The indexer overwrites a snapshot with the same Guid; the dictionary is concurrent, so
        // calculationLock is not taken.
        torriviaHandler.LiveTagsSnapshots[snapshot.Guid] = snapshot;
        logger.LogDebug("Stored live tags snapshot <{Guid}> of <{TimeStamp}>.", snapshot.Guid, snapshot.TimeStamp);
    }

    private void OnPlannedSpotsResponse(MqttMessage message)
    {
        var response = jsonService.Deserialize<PlannedSpotsResponse>(message.Payload);
        logger.LogInformation("Planned spots response on topic <{Topic}>: status code <{StatusCode}>, error message <{ErrorMessage}>.",
            message.Topic, response?.StatusCode, response?.ErrorMessage);
    }

    private void OnPlannedSpots(MqttMessage message)
    {
        logger.LogInformation("Planned spots state on topic <{Topic}>: <{Payload}>.", message.Topic, message.Payload.MaskCurlyBrackets());
    }

    /// <summary>
    /// Clearing the throttle flag first lets messages arriving during this pass schedule another
    /// one. Copying the tags to a local once gives every split in the pass the same list.
    /// </summary>
    private void RecalculatePlannedSpots()
    {
        try
        {
            lock (calculationLock)
            {
                liveTagsThrottlingActive = false;
                var liveTags = activePlayerLiveTags;

                foreach (var state in calculationStates.Where(x => x.AllowSpotUpdates).ToList())
                {
                    var currentSiId = currentSiIds.FirstOrDefault(x => x.ScreenNr == state.ScreenNr && x.SplitNr == state.SplitNr)?.SiId ?? 0;
                    var (recalculated, spot) = spotCalculator.RecalculateNextSpot(state.ScreenNr, state.SplitNr, liveTags, siLastPlaybackList, currentSiId);
                    // A split whose calculator reports no recalculation is skipped without
                    // publishing.
                    if (!recalculated)
                    {
                        continue;
                    }

                    // The publish topic here comes from tools, not from the subscription table as
                    // in OnSpotStart.
                    PublishPlannedSpot(tools.GetPlannedSpotsPublishTopic(state.ScreenNr, state.SplitNr), spot);

                    // An extra live-tag notice goes out only when the new spot's SI has live tags
                    // in the playlist XML.
                    if (IsLiveTagSpot(spot, state.ScreenNr))
                    {
                        PublishPlannedLiveTagSpot(spot, liveTags);
                    }
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to recalculate planned spots after live tags change.");
        }
    }

    private void PublishPlannedSpot(string topic, SpotInstanceCalculationResult spot)
    {
        // A spot that converts to null is published as an empty Spots list rather than skipped.
        var spotInstance = spot.ToMqttSpotInstance(Interlocked.Increment(ref iteration));
        var request = new PlannedSpotsRequest
        {
            Data = new SpotInstanceList { Spots = spotInstance == null ? new List<DTOs.Mqtt.SpotInstance>() : new List<DTOs.Mqtt.SpotInstance> { spotInstance } },
            GfMqttVersion = config.DoohPlaybackService.GfMqttVersion,
            SenderId = config.DoohPlaybackService.AddonName
        };

        Publish(topic, request.ToMqttPayload());
    }

    private void PublishPlannedLiveTagSpot(SpotInstanceCalculationResult spot, List<LiveTag> liveTags)
    {
        var snapshot = torriviaHandler.GetRelevantLiveTagsSnapshot(liveTags);
        var plannedLiveTagSpot = new PlannedLiveTagSpot
        {
            PlannedSiId = Convert.ToInt32(spot.SpotInstance?.SpotInstanceID),
            LiveTags = liveTags,
            RelevantPersonsGuid = snapshot?.Guid ?? Guid.Empty,
            TimeStamp = snapshot?.TimeStamp ?? tools.DateTimeNow()
        };

        Publish(config.DoohPlaybackService.MqttTopicPlannedLiveTagDoohSpot, plannedLiveTagSpot.ToMqttPayload());
    }

    /// <summary>
    /// This tries up to MqttPublishAttempts times with no pause, blocking on each attempt. A false
    /// result and an exception both count as failures, and after the last attempt only an error is
    /// logged, nothing is thrown. With attempts at 0 or less nothing is sent and the error is
    /// logged at once.
    /// </summary>
    private void Publish(string topic, string payload)
    {
        for (var attempt = 1; attempt <= config.DoohPlaybackService.MqttPublishAttempts; attempt++)
        {
            try
            {
                if (mqttClient.PublishIntoMqttTopicAsync(topic, payload).GetAwaiter().GetResult())
                {
                    logger.LogInformation("Published <{Payload}> to topic <{Topic}>.", payload.MaskCurlyBrackets(), topic);
                    return;
                }
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Attempt {Attempt} to publish to topic <{Topic}> failed.", attempt, topic);
            }
        }

        logger.LogError("Failed to publish to topic <{Topic}>.", topic);
    }

    private void SaveDoohPlaytime(SpotEnded spotEnded, int screenNr)
    {
        try
        {
            // A fresh DI scope per save makes the scoped playtimes service live only for this
            // call.
            using var scope = serviceProvider.CreateScope();
            var playtimesReportingService = scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();
            // A missing daily target counts as 0.
            var targetPlaytimes = udcService.GetTargetPlaytimesPerDay(spotEnded.SpotInstanceID) ?? 0;

            playtimesReportingService.AddPlaytime(spotEnded.ToSiPlaytime(targetPlaytimes, screenNr, playtimesReportingService));
        }
        catch (DuplicatePlayTimeInsertionException e)
        {
            // A duplicate insert is only a warning, and other failures are logged as errors, so
            // spot end handling goes on either way.
            logger.LogWarning("Unable to save DOOH play time. Reason: {Reason}.", e.Message);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to save DOOH play time of SI <{SpotInstanceId}>.", spotEnded.SpotInstanceID);
        }
    }

    private bool IsDoohSpot(int siId, int screenNr)
    {
        try
        {
            // The playlist XML of the screen is loaded on each call.
            return tools.SiIsDoohSpot(siId, tools.LoadPlaylistXml(screenNr), config.DoohPlaybackService.DoohBlockAttributeName,
                config.DoohPlaybackService.DoohBlockAttributeValue);
        }
        catch (Exception e)
        {
            // Any exception while loading or checking makes the SI count as non-DOOH, logged only
            // at debug level.
            logger.LogDebug(e, "SI <{SpotInstanceId}> is not taken as DOOH spot.", siId);
            return false;
        }
    }

    private bool IsLiveTagSpot(SpotInstanceCalculationResult spot, int screenNr)
    {
        // The XPath finds an SI element anywhere by its spotInstanceID attribute; a null spot or
        // SI, or no match, gives false.
        var xmlSi = spot?.SpotInstance == null
            ? null
            : tools.LoadPlaylistXml(screenNr).SelectSingleNode($"//SI[@spotInstanceID='{spot.SpotInstance.SpotInstanceID}']");

        return xmlSi != null && tools.GetLiveTagsForXmlSi(xmlSi).Count > 0;
    }

    private SubscriptionTopic GetSubscription(string topic)
    {
        lock (subscriptionTopics)
        {
            // Matching is exact but case-insensitive; an unknown topic gives null, and the first
            // entry wins if topics repeat.
            return subscriptionTopics.FirstOrDefault(x => string.Equals(x.SubscribedTopic, topic, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Both numbers are parsed from the topic string by tools.
    /// </summary>
    private (int ScreenNr, int SplitNr) GetScreenAndSplitNr(string topic)
        => (tools.ExtractScreenNrFromMqttTopic(topic), tools.ExtractSplitNrFromMqttTopic(topic));
}

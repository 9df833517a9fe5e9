/*
 * Builds the list of MQTT subscriptions, pairing each topic string with the callback that handles
 * its messages. Two global topics for live tags and live tag snapshots come first. Then, for
 * screens 1 and 2, each split returned by GetDoohSplits gets six topics whose templates are filled
 * with that screen and split number. Entries are appended to the caller's list without clearing
 * it, so one call adds 2 + 6 × (splits over both screens) entries; splits {1, 2} on screen 1 and
 * {1} on screen 2 add 20.
 */
using DoohPlaybackService.DTOs.Mqtt;
using DoohPlaybackService.Interfaces.Communication.Mqtt;
using DoohPlaybackService.Interfaces.Utilities;
using System;
using System.Collections.Generic;

namespace DoohPlaybackService.Communication.Mqtt;

public class MqttTopics : IMqttTopics
{
    private readonly ITools tools;

    public MqttTopics(ITools tools)
    {
        this.tools = tools;
    }

    public void DefineTopicsAndCallbacks(DoohPlaybackServiceConfig config, List<SubscriptionTopic> subscriptionTopics,
                                         Action<MqttMessage> mqttSpotWillEndSoonReceivedCallback,
                                         Action<MqttMessage> mqttPlannedSpotsReceivedCallback,
                                         Action<MqttMessage> mqttSpotEndedReceivedCallback,
                                         Action<MqttMessage> mqttTopicSpotToBePlayedReceivedCallback,
                                         Action<MqttMessage> mqttTopicPlannedSpotsReceivedCallback,
                                         Action<MqttMessage> mqttTopicSpotStart,
                                         Action<MqttMessage> mqttTopicLiveTags,
                                         Action<MqttMessage> mqttTopicLiveTagSnapshots)
    {
        // The two global entries carry no ScreenNr and no substitution, so they are added whatever
        // splits exist.
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = config.MqttTopicLiveTags,
            CallbackMethod = mqttTopicLiveTags
        });
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = config.MqttTopicLiveTagSnapshots,
            CallbackMethod = mqttTopicLiveTagSnapshots
        });
        // Screen numbers are fixed to 1 and 2; a screen whose split list is empty adds no
        // per-split topics.
        for (var screenNr = 1; screenNr <= 2; screenNr++)
        {
            var doohSplits = tools.GetDoohSplits(screenNr);
            foreach (var split in doohSplits)
            {
                // Callbacks are passed on by position, so swapping two of these arguments routes
                // messages to the wrong handler without any error.
                AddTopicsForSplit(config, subscriptionTopics, mqttSpotWillEndSoonReceivedCallback,
                                  mqttPlannedSpotsReceivedCallback,
                                  mqttSpotEndedReceivedCallback, mqttTopicSpotToBePlayedReceivedCallback,
                                  mqttTopicPlannedSpotsReceivedCallback, mqttTopicSpotStart, screenNr, split);
            }
        }
    }

    /// <summary>
    /// Adds six entries for one screen and split. mqttPlannedSpotsReceivedCallback is bound to the
    /// planned-spots response topic, while mqttTopicPlannedSpotsReceivedCallback is bound to the
    /// planned-spots topic itself.
    /// </summary>
    public void AddTopicsForSplit(DoohPlaybackServiceConfig config, List<SubscriptionTopic> subscriptionTopics,
                                  Action<MqttMessage> mqttSpotWillEndSoonReceivedCallback,
                                  Action<MqttMessage> mqttPlannedSpotsReceivedCallback,
                                  Action<MqttMessage> mqttSpotEndedReceivedCallback,
                                  Action<MqttMessage> mqttTopicSpotToBePlayedReceivedCallback,
                                  Action<MqttMessage> mqttTopicPlannedSpotsReceivedCallback,
                                  Action<MqttMessage> mqttTopicSpotStart, int screenNr, int splitNr)
    {
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = tools.SubstituteScreenAndSplitNr(config.MqttTopicSpotWillEndSoon, screenNr, splitNr),
            CallbackMethod = mqttSpotWillEndSoonReceivedCallback,
            ScreenNr = screenNr
        });
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = tools.SubstituteScreenAndSplitNr(config.MqttTopicPlannedSpotsResponse, screenNr, splitNr),
            CallbackMethod = mqttPlannedSpotsReceivedCallback,
            ScreenNr = screenNr
        });
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = tools.SubstituteScreenAndSplitNr(config.MqttTopicSpotEnd, screenNr, splitNr),
            CallbackMethod = mqttSpotEndedReceivedCallback,
            ScreenNr = screenNr
        });
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = tools.SubstituteScreenAndSplitNr(config.MqttTopicSpotToBePlayed, screenNr, splitNr),
            CallbackMethod = mqttTopicSpotToBePlayedReceivedCallback,
            ScreenNr = screenNr
        });
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = tools.SubstituteScreenAndSplitNr(config.MqttTopicPlannedSpots, screenNr, splitNr),
            CallbackMethod = mqttTopicPlannedSpotsReceivedCallback,
            ScreenNr = screenNr
        });
        // Only this entry sets PublishTopic, filled from the planned-spots publish template with
        // the same screen and split numbers.
        subscriptionTopics.Add(new SubscriptionTopic
        {
            SubscribedTopic = tools.SubstituteScreenAndSplitNr(config.MqttTopicSpotStart, screenNr, splitNr),
            CallbackMethod = mqttTopicSpotStart,
            PublishTopic = tools.SubstituteScreenAndSplitNr(config.MqttTopicPublishPlannedSpots, screenNr, splitNr),
            ScreenNr = screenNr
        });
    }
}

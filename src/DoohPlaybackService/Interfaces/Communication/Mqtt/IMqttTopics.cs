/*
 * Contract that fills a caller-owned list of SubscriptionTopic entries, each pairing a subscribed
 * topic with its callback; DoohService also reads a publish topic from them.
 */
using DoohPlaybackService.DTOs.Mqtt;

namespace DoohPlaybackService.Interfaces.Communication.Mqtt;

public interface IMqttTopics
{
    /// <summary>
    /// Builds the initial topic set; only this method takes the live-tag and snapshot callbacks, so
    /// those topics are never added per split.
    /// </summary>
    void DefineTopicsAndCallbacks(DoohPlaybackServiceConfig config, List<SubscriptionTopic> subscriptionTopics,
                                  Action<MqttMessage> mqttSpotWillEndSoonReceivedCallback,
                                  Action<MqttMessage> mqttPlannedSpotsReceivedCallback,
                                  Action<MqttMessage> mqttSpotEndedReceivedCallback,
                                  Action<MqttMessage> mqttTopicSpotToBePlayedReceivedCallback,
                                  Action<MqttMessage> mqttTopicPlannedSpotsReceivedCallback,
                                  Action<MqttMessage> mqttTopicSpotStart,
                                  Action<MqttMessage> mqttTopicLiveTags,
                                  Action<MqttMessage> mqttTopicLiveTagSnapshots);

    /// <summary>
    /// Appends the topics of one screen and split; DoohService passes a fresh list and merges it
    /// into its table itself under a lock.
    /// </summary>
    void AddTopicsForSplit(DoohPlaybackServiceConfig config, List<SubscriptionTopic> subscriptionTopics,
                           Action<MqttMessage> mqttSpotWillEndSoonReceivedCallback,
                           Action<MqttMessage> mqttPlannedSpotsReceivedCallback,
                           Action<MqttMessage> mqttSpotEndedReceivedCallback,
                           Action<MqttMessage> mqttTopicSpotToBePlayedReceivedCallback,
                           Action<MqttMessage> mqttTopicPlannedSpotsReceivedCallback,
                           Action<MqttMessage> mqttTopicSpotStart, int screenNr, int splitNr);
}

/*
 * Contract for the MQTT connection: start it with one callback, a broker and initial topics,
 * publish reporting success as a bool, and subscribe further topics later.
 */
using DoohPlaybackService.DTOs.Mqtt;

namespace DoohPlaybackService.Interfaces.Communication.Mqtt;

public interface IMqttClientWrapper
{
    Task StartAsync(Action<MqttMessage> messageReceivedCallback, string brokerHost, int brokerPort, List<string> subscriptionTopics, CancellationToken cancellationToken = default);
    Task<bool> PublishIntoMqttTopicAsync(string topic, string payload);
    Task SubscribeMqttTopicAsync(string topic, CancellationToken ct = default);
}

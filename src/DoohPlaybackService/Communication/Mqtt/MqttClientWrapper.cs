/*
 * Wraps one MQTTnet client: StartAsync builds the connection options, wires connect, disconnect
 * and message handlers, then connects. Every connect subscribes the given topics again, and every
 * disconnect waits the configured interval and reconnects with the same options. Each received
 * message is screened for empty or null-like payloads before reaching the caller's callback as an
 * MqttMessage. Connect, reconnect, subscribe and receive errors are logged and not rethrown, while
 * a failed publish is reported as false. StartAsync has to run first, since the options used for
 * connecting are only set there.
 */
using DoohPlaybackService.DTOs.Mqtt;
using DoohPlaybackService.Interfaces.Communication.Mqtt;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MQTTnet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DoohPlaybackService.Communication.Mqtt;

public class MqttClientWrapper : IMqttClientWrapper
{
    private readonly DoohPlaybackServiceConfig config;
    private readonly ILogger<MqttClientWrapper> logger;
    private readonly IMqttClient mqttClient;

    /// <summary>
    /// Set by StartAsync and reused by ReconnectAsync, so reconnects keep the same client id and
    /// broker address.
    /// </summary>
    private MqttClientOptions options;

    public MqttClientWrapper(IOptionsMonitor<Config> config, ILogger<MqttClientWrapper> logger, MqttClientFactory mqttFactory)
    {
        // Reads the monitored config once; later changes are not seen by this instance.
        this.config = config.CurrentValue.DoohPlaybackService;
        this.logger = logger;
        mqttClient = mqttFactory.CreateMqttClient();
    }

    public async Task StartAsync(Action<MqttMessage> messageReceivedCallback, string brokerHost, int brokerPort, List<string> subscriptionTopics, CancellationToken cancellationToken = default)
    {
        // With a clean session the broker keeps no subscriptions across connections, which is why
        // the connected handler subscribes again each time.
        options = new MqttClientOptionsBuilder()
            .WithClientId(CreateMqttClientId())
            .WithTcpServer(brokerHost, brokerPort)
            .WithCleanSession()
            .Build();

        // Runs on the first connect and on every reconnect; topics are subscribed one after
        // another, and a failure on one is logged inside SubscribeMqttTopicAsync without stopping
        // the rest.
        mqttClient.ConnectedAsync += async arg =>
        {
            logger.LogInformation("Connected to {Host}:{Port}.", brokerHost, brokerPort);

            foreach (var topic in subscriptionTopics)
            {
                await SubscribeMqttTopicAsync(topic, cancellationToken);
            }
        };

        // If ReconnectAsync fails it logs and returns; the token given to StartAsync can cancel
        // its wait.
        mqttClient.DisconnectedAsync += async arg =>
        {
            logger.LogInformation("Disconnected from {Host}:{Port}. Reconnecting...", brokerHost, brokerPort);
            await ReconnectAsync(cancellationToken);
        };

        // The caller's callback runs synchronously inside this handler, so the handler only
        // completes once the callback returns.
        mqttClient.ApplicationMessageReceivedAsync += arg =>
        {
            MessageReceiveHandlerMethod(arg, messageReceivedCallback);

            return Task.CompletedTask; // already done within the method
        };

        // A failed first connect is logged and StartAsync still completes normally.
        await ConnectToMqttBrokerAsync();
    }

    public async Task<bool> PublishIntoMqttTopicAsync(string topic, string payload)
    {
        var message = new MqttApplicationMessageBuilder()
                      .WithTopic(topic)
                      .WithPayload(payload)
                      .Build();
        // Exceptions from PublishAsync are not caught here and reach the caller.
        var result = await mqttClient.PublishAsync(message);
        logger.LogInformation("Publish result: <{ReasonCode}>.", result.ReasonCode);

        // Any reason code other than Success yields false after the payload and result are logged
        // as a warning.
        if (result.ReasonCode != MqttClientPublishReasonCode.Success)
        {
            logger.LogWarning(
                "Failed to publish payload <{Payload}> to topic <{Topic}>. Publish result: <{@Result}>.", payload, topic,
                result);
            return false;
        }

        return true;
    }

    public async Task SubscribeMqttTopicAsync(string topic, CancellationToken ct = default)
    {
        try
        {
            logger.LogInformation("Subscribing to MQTT topic <{Topic}>...", topic);

            // When not connected, the topic is skipped rather than queued; the connected handler
            // subscribes it on the next connect.
            if (mqttClient == null || !mqttClient.IsConnected)
            {
                logger.LogWarning("Do not subscribe to topic <{Topic}> because MQTT client is not connected.", topic);
                return;
            }

            var subscriptionOptions = new MqttClientSubscribeOptions
            {
                TopicFilters = { new MqttTopicFilterBuilder().WithTopic(topic).Build() }
            };

            var subscriptionResult = await mqttClient.SubscribeAsync(subscriptionOptions, ct);

            // Success needs a result item for this topic, compared case-insensitively, with
            // granted QoS 0, 1 or 2; any other result code, or no matching item, counts as
            // failure.
            var subscriptionSuccessful =
                subscriptionResult.Items
                                  .Where(x => string.Equals(x.TopicFilter.Topic, topic,
                                                            StringComparison.OrdinalIgnoreCase))
                                  .Any(x =>
                                           x.ResultCode is MqttClientSubscribeResultCode.GrantedQoS0
                                                           or MqttClientSubscribeResultCode.GrantedQoS1
                                                           or MqttClientSubscribeResultCode.GrantedQoS2);
            if (subscriptionSuccessful)
            {
                logger.LogInformation("Successfully subscribed to MQTT topic <{Topic}>.", topic);
            }
            else
            {
                // Thrown only to reach the catch below, so a refused subscription is logged as an
                // error and never propagates to the caller.
                throw new Exception("MQTT topic subscription not successful.");
            }
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to subscribe to MQTT topic <{Topic}>: {Message}", topic,
                            exception.Message);
        }
    }

    private async Task ConnectToMqttBrokerAsync()
    {
        try
        {
            await mqttClient.ConnectAsync(options);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception in MqttReconnectCallbackAsync method");
        }
    }

    private async Task ReconnectAsync(CancellationToken ct = default)
    {
        try
        {
            logger.LogWarning("Wait {WaitingDuration}s before reconnecting...", config.MqttReconnectionIntervalSec);
            // Cancelling the token ends the wait with an exception that the catch logs, so no
            // connect attempt follows.
            await Task.Delay(TimeSpan.FromSeconds(config.MqttReconnectionIntervalSec), ct);
            logger.LogInformation("Reconnecting to MQTT broker...");
            await mqttClient.ConnectAsync(options, ct);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Unexpected error on reconnecting to MQTT broker: {Message}", exception.Message);
        }
    }

    private void MessageReceiveHandlerMethod(MqttApplicationMessageReceivedEventArgs e, Action<MqttMessage> callback)
    {
        try
        {
            if (e.ApplicationMessage == null)
            {
                logger.LogWarning("ApplicationMessage of received MQTT message is NULL.");
                return;
            }

            if (string.IsNullOrWhiteSpace(e.ApplicationMessage.Topic))
            {
                logger.LogWarning("Topic of received message is empty");
                return;
            }

            // The payload is decoded as UTF-8; the checks below drop an empty string, the word
            // null in any letter case, and a JSON empty-string literal before the callback is
            // reached.
            var message = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);

            if (string.IsNullOrEmpty(message))
            {
                logger.LogWarning("Payload of MQTT topic <{Topic}> is empty.", e.ApplicationMessage?.Topic);
                return;
            }

            if (string.Equals(message, "null", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("Payload of MQTT topic <{Topic}> is \"null\".", e.ApplicationMessage?.Topic);
                return;
            }

            if (message.Equals("\"\""))
            {
                logger.LogWarning("Payload of MQTT topic <{Topic}> is empty <{Payload}>.", e.ApplicationMessage?.Topic,
                                  message);
                return;
            }

            if (config.LogGenericMqttMessagesAtDebugLevel)
            {
                logger.LogDebug(
                    "Received MQTT message: Topic=<{Topic}>, Payload=<{Payload}>, QoS=<{Qos}>, Retain=<{Retain}>",
                    e.ApplicationMessage.Topic, message, e.ApplicationMessage.QualityOfServiceLevel,
                    e.ApplicationMessage.Retain);
            }

            var mqttMessage = new MqttMessage
            {
                Topic = e.ApplicationMessage.Topic,
                Payload = message
            };

            // An exception from the callback is caught below and logged, not passed back to the
            // MQTT client.
            callback(mqttMessage);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to parse incoming MQTT message: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Returns the in the ini file configured client id if present, otherwise creates an id automatically.
    /// </summary>
    private string CreateMqttClientId()
    {
        if (string.IsNullOrWhiteSpace(config.MqttClientId))
        {
            // A GUID without dashes is 32 hex digits, and the first 12 form the id; a GUID
            // starting 3f2a9c1b-7d4e yields 3f2a9c1b7d4e.
            var randomString = Guid.NewGuid().ToString().Replace("-", string.Empty).Substring(0, 12);
            logger.LogInformation("Use random id <{ClientId}> as MQTT client id.", randomString);
            return randomString;
        }

        logger.LogInformation("Use id <{ClientId}> from config.ini file as MQTT client id.", config.MqttClientId);
        return config.MqttClientId;
    }
}

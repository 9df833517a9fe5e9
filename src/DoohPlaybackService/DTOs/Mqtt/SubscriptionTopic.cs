/*
 * Links a subscribed topic and a publish topic to a callback that takes an MqttMessage, for one
 * screen and split.
 */
namespace DoohPlaybackService.DTOs.Mqtt
{
    using System;

    public class SubscriptionTopic
    {
        public string SubscribedTopic { get; set; }

        public string PublishTopic { get; set; }

        public Action<MqttMessage> CallbackMethod { get; set; }

        public int ScreenNr { get; set; }

        public int SplitNr { get; set; }
    }
}

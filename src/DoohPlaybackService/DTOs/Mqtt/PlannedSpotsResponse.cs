/*
 * Carries a numeric status code, error text, sender id, GfMqttVersion, the id of the message being
 * replied to, and an untyped Data object.
 */
using System; 

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class PlannedSpotsResponse
    {
        public string ErrorMessage { get; set; }
        public string GfMqttVersion { get; set; }
        public int ReplyToMessageId { get; set; }
        public int StatusCode { get; set; }
        public string SenderId { get; set; }
        public Object Data { get; set; }
    }
}

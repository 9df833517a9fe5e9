/*
 * Carries a SpotInstanceList together with a sender id and a GfMqttVersion string.
 */
namespace DoohPlaybackService.DTOs.Mqtt
{
    public class PlannedSpotsRequest
    {
        public SpotInstanceList Data { get; set; }
        public string GfMqttVersion { get; set; }
        public string SenderId { get; set; }
    }
}

/*
 * Deserializes a spot event JSON body: the sender id and the integer data.spot.spotInstanceID,
 * with wire names fixed by the JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace DoohPlaybackService.DTOs;

public class MqttSpotEventPayload
{
    [JsonPropertyName("data")]
    public PayloadData? Data { get; set; }
    
    [JsonPropertyName("senderId")]
    public string? SenderId { get; set; }

    public class PayloadData
    {
        [JsonPropertyName("spot")]
        public PayloadDataSpot Spot { get; set; }

        public class PayloadDataSpot
        {
            [JsonPropertyName("spotInstanceID")]
            public int SpotInstanceId { get; set; }
        }
    }
}

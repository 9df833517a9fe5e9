using Newtonsoft.Json.Linq;

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class SpotStarted
    {
        public SpotInstance? Spot { get; set; }
        public int SpotInstanceID => Spot?.SpotInstanceID ?? 0;
        public int SpotID => Spot?.SpotID ?? 0;
        public DateTime StartingTime { get; set; }

        public static SpotStarted? FromMqttSpotStartedPayload(string payload)
        {
            JObject jObj = JObject.Parse(payload);
            JToken? dataElement = jObj["data"];
            var spot = dataElement?.ToObject<SpotStarted>();
            return spot;
        }
    }
}

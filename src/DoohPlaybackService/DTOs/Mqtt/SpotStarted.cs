/*
 * Reads an MQTT spot-started message by parsing the JSON, taking its "data" object and mapping it
 * onto SpotStarted.
 */
using Newtonsoft.Json.Linq;

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class SpotStarted
    {
        public SpotInstance? Spot { get; set; }
        /// <summary>
        /// If Spot is null, Convert.ToInt32 gets null and returns 0, so a missing spot reads as ID
        /// 0.
        /// </summary>
        public int SpotInstanceID => Convert.ToInt32(Spot?.SpotInstanceID);
        public int SpotID => Convert.ToInt32(Spot?.SpotID);
        public DateTime StartingTime { get; set; }

        public static SpotStarted? FromMqttSpotStartedPayload(string payload)
        {
            JObject jObj = JObject.Parse(payload);
            // A payload with no "data" key yields null. Invalid JSON makes Parse throw.
            JToken? dataElement = jObj["data"];
            var spot = dataElement?.ToObject<SpotStarted>();
            return spot;
        }
    }
}

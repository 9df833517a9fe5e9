/*
 * Builds a spot-end record from the JSON payload of an MQTT message. The ids come from data.spot.
 * The timing, played flag and playtime come from the fields beside spot under data. The fill-up
 * flag comes from data.spot.customData. A payload without data or spot yields null rather than a
 * record.
 */
using System;
using DoohPlaybackService.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class SpotEnded
    {
        public int SpotInstanceID { get; set; }
        public int SpotID { get; set; }
        public bool CountsAsPlayed { get; set; }
        public DateTime StartingTime { get; set; }
        public DateTime FinishTime { get; set; }
        public double Playtime { get; set; }

        public bool IsDoohFillUp { get; set; }

        public static SpotEnded FromMqttSpotEndedPayload(string payload)
        {
            // JObject.Parse throws when the text is not a JSON object.
            var jobject = JObject.Parse(payload);

            JToken data = jobject["data"];
            JToken spot = data?["spot"];

            var spotEndInformation = spot?.ToObject<SpotEnded>();

            // Returns null when data or data.spot is missing.
            if (spotEndInformation == null)
            {
                return null;
            }

            // These values come from data, not from spot, so they overwrite whatever ToObject
            // read. A missing field becomes DateTime.MinValue, false or 0 through Convert.
            spotEndInformation.StartingTime = Convert.ToDateTime(data["startingTime"]);
            spotEndInformation.FinishTime = Convert.ToDateTime(data["finishTime"]);
            spotEndInformation.CountsAsPlayed = Convert.ToBoolean(data["countsAsPlayed"]);
            spotEndInformation.Playtime = Convert.ToDouble(data["playtime"]);
            
            var customDataToken = spot.GetChildNodeByNameSafe("customData");
            var isDoohFillUpToken = customDataToken?.GetChildNodeByNameSafe("isDoohFillUp");
            // A null token from either lookup leaves the flag false. Otherwise the token is
            // converted to a boolean.
            spotEndInformation.IsDoohFillUp = isDoohFillUpToken != null && Convert.ToBoolean(isDoohFillUpToken);

            return spotEndInformation;
        }
    }
}

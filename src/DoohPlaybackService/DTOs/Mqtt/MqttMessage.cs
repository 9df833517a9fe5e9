/*
 * Holds an MQTT topic and payload and turns them into JSON text.
 */
using Newtonsoft.Json;

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class MqttMessage
    {
        public string Topic { get; set; }
        public string Payload { get; set; }

        public string Serialize()
        {
            // All backslashes and the quotes around brackets are removed, so a Payload of [1,2]
            // ends up embedded as the raw array [1,2] rather than as a string.
            return JsonConvert
                .SerializeObject(this)
                .Replace("\\", string.Empty)
                .Replace("\"[", "[")
                .Replace("]\"", "]");
        }
    }
}

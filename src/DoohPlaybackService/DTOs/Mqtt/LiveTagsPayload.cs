/*
 * Mirrors JSON of the form data.liveTags, with property names mapped by System.Text.Json
 * attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class LiveTagsPayload
    {
        [JsonPropertyName("data")]
        public PayloadData Data { get; set; }

        public class PayloadData
        {
            /// <summary>
            /// The list defaults to empty when liveTags is missing from the JSON.
            /// </summary>
            [JsonPropertyName("liveTags")]
            public List<LiveTag> LiveTags { get; set; } = new List<LiveTag>();
        }
    }
}

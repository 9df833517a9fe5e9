/*
 * Models the player's UDC file lookup: a file's remote Uri and local path, plus the nested
 * response shape deserialized with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace DoohPlaybackService.Communication.Rest.Player.Models;

public class UdcFileInfo
{
    public Uri Uri { get; set; }
    public string LocalFilePath { get; set; }

    public class ResponseData
    {
        public ResultData Result { get; set; } = new();

        public class ResultData
        {
            public List<ElementData> Elements { get; set; } = new();

            public class ElementData
            {
                // Contains Base Uri of UDC, somethink like: http://localhost:29081/UniversalData/ or http://localhost:29081/UniversalData
                public string MediaFileBaseUrl { get; set; }
                /// <summary>
                /// Recomputed on every read, and throws if MediaFileBaseUrl is null. Trailing
                /// slashes are trimmed and then exactly one is added, so both example forms give
                /// the same base. Relative paths resolved against it then keep the last segment.
                /// </summary>
                public Uri MediaFileBaseUri => new($"{MediaFileBaseUrl.TrimEnd('/')}/");
                public string MediaFileDirectory { get; set; }
                public MediaFilesData MediaFiles { get; set; } = new MediaFilesData();

                public class MediaFilesData
                {
                    /// <summary>
                    /// Maps the JSON key spelled "Playbackdefinition" onto this property.
                    /// </summary>
                    [JsonPropertyName("Playbackdefinition")]
                    public string PlaybackDefinition { get; set; } = string.Empty;
                }
            }
        }
    }
}

/*
 * Names a segment together with an impression count that may be null.
 */
namespace DoohPlaybackService.DTOs.Mqtt
{
    public class CustomDataRecommendation
    {
        public string Segment { get; set; }
        public int? Impressions { get; set; }
    }
}

/*
 * Mutable wire model for one ad spot as serialized to or from the ad-serving REST API.
 */
namespace DoohPlaybackService.Communication.Rest.AdServing.Models;

public class Spot
{
    public int SpotId { get; set; }
    public int SpotInstanceId { get; set; }
    public string FileName { get; set; }
    public int SpotDuration { get; set; }

    public IEnumerable<string> TrackingStartUrls { get; set; }
    public IEnumerable<string> TrackingCompleteUrls { get; set; }
}

/*
 * Request body for the end report: the spot and how its playback went.
 */
namespace DoohPlaybackService.Communication.Rest.AdServing.Models;

public class ReportSpotEndedRequest : ISpotRequest
{
    public Spot Spot { get; set; }
    public SpotPlaybackResult PlaybackResult { get; set; }
}

public enum SpotPlaybackResult
{
    Unknown,
    Played,
    PlayedWithErrors,
    NotPlayed
}

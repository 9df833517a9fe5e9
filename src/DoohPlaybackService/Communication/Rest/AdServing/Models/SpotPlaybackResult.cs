/*
 * Two-valued outcome of a spot playback: Successful or Failed.
 */
namespace DoohPlaybackService.Communication.Rest.AdServing.Models;

public enum SpotPlaybackResult
{
    Successful,
    Failed
}

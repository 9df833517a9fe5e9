/*
 * Marker interface that lets SendAsync take both start and end reports.
 */
namespace DoohPlaybackService.Communication.Rest.AdServing.Models;

public interface ISpotRequest
{
}

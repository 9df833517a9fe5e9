/*
 * Start-report body, sent with the spot's own fields flattened.
 */
namespace DoohPlaybackService.Communication.Rest.AdServing.Models;

public class ReportSpotStartedRequest : Spot, ISpotRequest
{
}

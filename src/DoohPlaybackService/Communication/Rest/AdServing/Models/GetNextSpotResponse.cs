/*
 * Wire shape of the next-spot reply, identical to Spot.
 */
namespace DoohPlaybackService.Communication.Rest.AdServing.Models;

public class GetNextSpotResponse : Spot
{
}

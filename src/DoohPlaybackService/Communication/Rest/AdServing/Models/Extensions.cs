/*
 * Adapters between the ad-serving wire models and the rest of the service. They map a deserialized
 * Spot onto the immutable AdServingSpot record and add the two query parameters requests carry.
 */
using DoohPlaybackService.DTOs.AdServing;
using RestSharp;

namespace DoohPlaybackService.Communication.Rest.AdServing.Models;

public static class Extensions
{
    /// <summary>
    /// Copies each field one-to-one. The tracking URL sequences are assigned by reference, not
    /// cloned.
    /// </summary>
    public static AdServingSpot ToAdServingSpot(this Spot spot)
    {
        if (spot is null) throw new ArgumentNullException(nameof(spot));

        return new AdServingSpot()
        {
            FileName = spot.FileName,
            SpotDuration = spot.SpotDuration,
            SpotId = spot.SpotId,
            SpotInstanceId = spot.SpotInstanceId,
            TrackingCompleteUrls = spot.TrackingCompleteUrls,
            TrackingStartUrls = spot.TrackingStartUrls
        };
    }

    public static RestRequest AddApiVersion(this RestRequest request, string version)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        // The parameter is added under the key "api-version". The builder's own return is passed
        // back, so calls can chain, e.g. request.AddApiVersion(v).AddScreenNr(2).
        return request.AddQueryParameter("api-version", version);
    }

    public static RestRequest AddScreenNr(this RestRequest request, int screenNr)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        return request.AddQueryParameter("screenNr", screenNr);
    }
}

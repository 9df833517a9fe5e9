/*
 * Holds one ad-serving spot as used inside the service and copies it field by field into the
 * ad-serving API's request models. A start report takes the spot's fields directly. An end report
 * wraps the API spot together with a played or not-played result. Each mapper returns null for a
 * null spot.
 */
using System.Collections.Generic;
using DoohPlaybackService.Communication.Rest.AdServing.Models;
using Newtonsoft.Json;

namespace DoohPlaybackService.DTOs.AdServing
{
    public class AdServingSpot
    {
        public int SpotId { get; set; }

        public int SpotInstanceId { get; set; }

        public string FileName { get; set; }
        public int SpotDuration { get; set; }

        /// <summary>
        /// The URL sequences are assigned by reference into the mapped objects, so the API models
        /// share them with this spot.
        /// </summary>
        public IEnumerable<string> TrackingStartUrls { get; set; }
        public IEnumerable<string> TrackingCompleteUrls { get; set; }
    }

    public static class Extensions
    {
        public static Spot ToAdServingApiSpot(this AdServingSpot spot)
        {
            return spot == null ? null : new Spot
            {
                FileName = spot.FileName,
                SpotDuration = spot.SpotDuration,
                SpotId = spot.SpotId,
                SpotInstanceId = spot.SpotInstanceId,
                TrackingCompleteUrls = spot.TrackingCompleteUrls,
                TrackingStartUrls = spot.TrackingStartUrls
            };
        }

        public static ReportSpotStartedRequest ToReportSpotStartedRequest(this AdServingSpot spot)
        {
            return spot == null ? null : new ReportSpotStartedRequest
            {
                FileName = spot.FileName,
                SpotDuration = spot.SpotDuration,
                SpotId = spot.SpotId,
                SpotInstanceId = spot.SpotInstanceId,
                TrackingCompleteUrls = spot.TrackingCompleteUrls,
                TrackingStartUrls = spot.TrackingStartUrls
            };
        }

        public static ReportSpotEndedRequest ToReportSpotEndedRequest(this AdServingSpot spot,
            bool playbackSuccessful)
        {
            // True maps to Played and false to NotPlayed. The nested Spot is built by
            // ToAdServingApiSpot, so the end report carries the same fields as the plain API spot.
            return spot == null
                ? null
                : new ReportSpotEndedRequest
                {
                    PlaybackResult =
                        playbackSuccessful ? SpotPlaybackResult.Played : SpotPlaybackResult.NotPlayed,
                    Spot = spot.ToAdServingApiSpot()
                };
        }
    }
}

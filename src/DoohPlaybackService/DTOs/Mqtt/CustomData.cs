/*
 * Carries a DOOH fill-up flag and a list of segment recommendations.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class CustomData
    {
        public bool IsDoohFillUp { get; set; }
        public List<CustomDataRecommendation> Recommendations { get; set; }
    }
}

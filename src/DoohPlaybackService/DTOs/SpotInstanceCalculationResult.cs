/*
 * Bundles a spot instance with an IsFillUp flag and optional recommendations, each pairing a
 * segment name with an optional impression count.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs;

public class SpotInstanceCalculationResult
{
    public SpotInstance? SpotInstance { get; set; }
    
    public bool IsFillUp { get; set; }
    
    public List<SpotInstanceCalculationResultRecommendation>? Recommendations { get; set; }
}

public class SpotInstanceCalculationResultRecommendation
{
    public string? Segment { get; set; }
    public int? Impressions { get; set; }
}

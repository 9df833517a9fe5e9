/*
 * Per location-category settings: an optional deactivation flag with an optional date range, and
 * an optional air time ratio.
 */
using System;

namespace DoohPlaybackService.DTOs.Udc.V2;

public class LocationCategoryProperties
{
    public int LcId { get; set; }
    
    public bool? Deactivated { get; set; }
    
    public DateTime? DeactivatedFromDate { get; set; }
    
    public DateTime? DeactivatedToDate { get; set; }

    public double? AirTimeRatio { get; set; }
}

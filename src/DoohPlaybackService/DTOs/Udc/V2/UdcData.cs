/*
 * V2 payload: spot instances, a buffer percentage, per location-category properties and an
 * optional top-level air time ratio; both lists start empty.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.V2;

public class UdcData
{
    public List<UdcSpotInstance> SpotInstances { get; set; } = new();
    public int BufferPercentage { get; set; }
    public List<LocationCategoryProperties> LocationCategoryProperties { get; set; } = new();
    
    public double? AirTimeRatio { get; set; }
}

/*
 * Holds the version-neutral data built by the V1 and V2 mappers: spot instances, location
 * properties, buffer percentage and air time ratio.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.Abstractions
{
    public class UdcData
    {
        public List<UdcSpotInstance> SpotInstances { get; set; }
        public LocationCategoryProperties LocationCategoryProperties { get; set; }
        public int BufferPercentage { get; set; }
        public double AirTimeRatio { get; set; }
    }
}

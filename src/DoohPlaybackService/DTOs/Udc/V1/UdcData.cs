/*
 * Top-level V1 payload: an optional spot instance list plus a buffer percentage.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.V1;

public class UdcData
{
    public List<UdcSpotInstance>? SpotInstances { get; set; }
    public int BufferPercentage { get; set; }
}

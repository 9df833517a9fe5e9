/*
 * Attaches an optional spot instance calculation result to one screen split.
 */
using DoohPlaybackService.DTOs.BaseClasses;

namespace DoohPlaybackService.DTOs;

public class SiInScreenSplit : ObjectInScreenSplit
{
    public SpotInstanceCalculationResult? SI { get; set; }
}

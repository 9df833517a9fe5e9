/*
 * Attaches a spot instance id to one screen split.
 */
using DoohPlaybackService.DTOs.BaseClasses;

namespace DoohPlaybackService.DTOs;

public class SiIdInScreenSplit : ObjectInScreenSplit
{
    public int SiId { get; set; }
}

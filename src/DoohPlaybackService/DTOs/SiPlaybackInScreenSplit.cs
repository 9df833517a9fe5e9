/*
 * Records, for a spot instance in a screen split, when it was last planned and when its last
 * playback ended.
 */
using DoohPlaybackService.DTOs.BaseClasses;
using System;

namespace DoohPlaybackService.DTOs;

public class SiPlaybackInScreenSplit : ObjectInScreenSplit
{
    public int SiId { get; set; }

    public DateTime? LastPlanned { get; set; }

    public DateTime? LastPlaybackEnd { get; set; }
}

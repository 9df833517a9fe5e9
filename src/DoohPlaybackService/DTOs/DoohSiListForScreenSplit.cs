/*
 * Carries an optional list of spot instances for one screen split.
 */
using DoohPlaybackService.DTOs.BaseClasses;
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs;

public class DoohSiListForScreenSplit : ObjectInScreenSplit
{
    public List<DoohSpotInstance>? SiList { get; set; }
}

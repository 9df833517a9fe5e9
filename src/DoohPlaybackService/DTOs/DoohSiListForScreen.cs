/*
 * Pairs a screen number with its optional list of spot instances.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs;

public class DoohSiListForScreen
{
    public List<DoohSpotInstance>? SiList { get; set; }

    public int ScreenNr { get; set; }
}

/*
 * Attaches an integer priority to one screen split.
 */
using DoohPlaybackService.DTOs.BaseClasses;

namespace DoohPlaybackService.DTOs;

public class PrioOfScreenSplit : ObjectInScreenSplit
{
    public int Prio { get; set; }
}

/*
 * Holds an optional time-of-day range with nullable start and end.
 */
using System;

namespace DoohPlaybackService.DTOs;

public class OperationTime
{
    public TimeSpan? From { get; set; }

    public TimeSpan? To { get; set; }
}

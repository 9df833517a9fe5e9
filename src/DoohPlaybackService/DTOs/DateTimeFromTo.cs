/*
 * Holds an optional date-time range; either bound may be null.
 */
using System;

namespace DoohPlaybackService.DTOs;

public class DateTimeFromTo
{
    public DateTime? From { get; set; }

    public DateTime? To { get; set; }
}

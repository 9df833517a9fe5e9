/*
 * Holds optional validity bounds, both as times of day and as full date-times.
 */
using System;

namespace DoohPlaybackService.DTOs;

public class ValidityRange
{
    public TimeSpan? ValidFromTime { get; set; }

    public TimeSpan? ValidToTime { get; set; }

    public DateTime? ValidFromDateTime { get; set; }

    public DateTime? ValidToDateTime { get; set; }
}

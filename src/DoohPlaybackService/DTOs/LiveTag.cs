/*
 * Names a live tag and lists its optional string values.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs;

public class LiveTag
{
    public string? Name { get; set; }

    public List<string>? Values { get; set; }
}

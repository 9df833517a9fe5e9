/*
 * Converts a player live tag into a LiveTag by flattening its value objects to strings; null
 * Values become an empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace DoohPlaybackService.DTOs;

public class PlayerLiveTag
{
    public string? Name { get; set; }

    public ICollection<PlayerLiveTagValue>? Values { get; set; }

    public LiveTag ToUdcLiveTag()
    {
        return new LiveTag
        {
            Name = Name,
            Values = Values?.Select(x => x.Value).ToList() ?? new List<string>()
        };
    }
}

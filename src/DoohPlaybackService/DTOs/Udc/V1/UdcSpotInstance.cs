/*
 * V1 spot instance: an id, string-keyed daily target playtimes, category groups, blocks, conflict
 * tag ids and a priority; each collection may be null.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.V1;

public class UdcSpotInstance
{
    public int SiId { get; set; }

    public Dictionary<string, int>? TargetPlaytimesPerDay { get; set; }

    public List<CategoryGroup>? CategoryGroups { get; set; }

    public List<UdcPsBlock>? PsBlocks { get; set; }

    public List<int>? ConflictTagIds { get; set; }

    public int DoohPriority { get; set; }
}

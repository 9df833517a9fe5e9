/*
 * Groups category ids with an optional location and a flag that marks the group as negated.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.V1;

public class CategoryGroup
{
    public bool IsNegated { get; set; }
        
    public int? LocationId { get; set; }
        
    public List<int>? CategoryIds { get; set; }
}

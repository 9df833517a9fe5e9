/*
 * Lists category ids with an optional location id and a negation flag.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.Abstractions
{
    public class CategoryGroup
    {
        public bool IsNegated { get; set; }
        public int? LocationId { get; set; }
        public List<int> CategoryIds { get; set; }
    }
}

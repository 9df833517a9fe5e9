/*
 * Pairs a numeric block id with its list of category groups.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Udc.Abstractions
{
    public class UdcPsBlock
    {
        public int Id { get; set; }
        public List<CategoryGroup> CategoryGroups { get; set; }
    }
}

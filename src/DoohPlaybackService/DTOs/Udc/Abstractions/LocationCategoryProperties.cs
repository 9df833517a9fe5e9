/*
 * Holds an optional deactivation period whose ends are both nullable.
 */
using System;

namespace DoohPlaybackService.DTOs.Udc.Abstractions
{
    public class LocationCategoryProperties
    {
        public DateTime? DeactivatedFromDate { get; set; }
        public DateTime? DeactivatedToDate { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Mqtt.Torrivia
{
    /// <summary>
    /// Links a planned si id to the live tag snapshot fields that led to choosing it.
    /// </summary>
    public class PlannedLiveTagSpot
    {
        /// <summary>
        /// The si id of the planned spot.
        /// </summary>
        public int PlannedSiId { get; set; }

        /// <summary>
        /// The live tags that were taken into account for choosing this spot.
        /// </summary>
        public List<LiveTag> LiveTags { get; set; }

        /// <summary>
        /// The relevant persons guid of the live tags taken into account for choosing this spot.
        /// </summary>
        public Guid RelevantPersonsGuid { get; set; }

        /// <summary>
        /// The timestamp of the live tags taken into account for choosing this spot.
        /// </summary>
        public DateTime TimeStamp { get; set; }
    }
}

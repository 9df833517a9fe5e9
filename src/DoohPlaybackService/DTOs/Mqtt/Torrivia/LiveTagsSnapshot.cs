/*
 * Records a list of live tags together with a timestamp and a Guid.
 */
using System;
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Mqtt.Torrivia
{
    public class LiveTagsSnapshot
    {
        public DateTime TimeStamp { get; set; }
        public Guid Guid { get; set; }
        public List<LiveTag> LiveTags { get; set; }
    }
}

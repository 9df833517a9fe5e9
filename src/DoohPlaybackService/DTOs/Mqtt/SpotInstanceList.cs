/*
 * Groups spot instances in a list together with a PauseSync flag.
 */
namespace DoohPlaybackService.DTOs.Mqtt
{
    using System.Collections.Generic;

    public class SpotInstanceList
    {
        public List<SpotInstance> Spots { get; set; }
        public bool PauseSync { get; set; }
    }
}

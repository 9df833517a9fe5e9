/*
 * Describes one spot instance. Ids, flags and names are kept as strings, Duration and TypNr as
 * integers, and CustomData as an untyped object.
 */
using Newtonsoft.Json;

namespace DoohPlaybackService.DTOs.Mqtt
{
    public class SpotInstance
    {
        public string ContentFilename { get; set; }
        public string Data1 { get; set; }
        public int Duration { get; set; }
        public string IsPreloadable { get; set; }
        public string Mute { get; set; }
        public string Param { get; set; }
        public string SpotID { get; set; }
        public string SpotInstanceID { get; set; }
        public string SpotName { get; set; }
        public string SpotTypeData1 { get; set; }
        public int TypNr { get; set; }
        public object CustomData { get; set; }
    }
}

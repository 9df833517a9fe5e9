/*
 * Pairs a DoohSpotInstance with an interval fraction held as a double.
 */
namespace DoohPlaybackService.DTOs.FillUp
{
    public class SiWithIntervalFraction
    {
        public DoohSpotInstance Si { get; set; }
        
        public double IntervalFraction { get; set; }
    }
}

/*
 * Pairs a DoohSpotInstance with a probability value held as a double.
 */
namespace DoohPlaybackService.DTOs.FillUp
{
    public class SiWithProbability
    {
        public DoohSpotInstance SpotInstance { get; set; }
        public double Probability { get; set; }
    }
}

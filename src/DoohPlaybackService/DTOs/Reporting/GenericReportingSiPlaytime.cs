/*
 * Keys playtime counts by spot, spot instance, screen number and a short DateId, holding actual,
 * target and fill-up counts as integers.
 */
namespace DoohPlaybackService.DTOs.Reporting
{
    public class GenericReportingSiPlaytime
    {
        public int SpotId { get; set; }

        public int SpotInstanceId { get; set; }

        public int ScreenNumber { get; set; }

        public short DateId { get; set; }

        public int ActualPlaytimes { get; set; }

        public int TargetPlaytimes { get; set; }

        public int FillUpPlaytimes { get; set; }
    }
}

/*
 * Wraps one playtime record with a report id and a timestamp string.
 */
namespace DoohPlaybackService.DTOs.Reporting
{
    public class ReportingDocumentEntry
    {
        public GenericReportingSiPlaytime Data { get; set; }

        public string ReportId { get; set; }

        public string Timestamp { get; set; }
    }
}

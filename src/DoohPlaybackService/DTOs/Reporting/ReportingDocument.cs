/*
 * Groups reporting entries with From and To bounds kept as plain strings.
 */
using System.Collections.Generic;

namespace DoohPlaybackService.DTOs.Reporting
{
    public class ReportingDocument
    {
        public List<ReportingDocumentEntry> Entries { get; set; }

        public string From { get; set; }

        public string To { get; set; }
    }
}

/*
 * Contract for sending a prepared playtimes JSON document to reporting.
 */
namespace DoohPlaybackService.Interfaces.Communication.Rest;

public interface IReportingServerClient
{
    Task SendPlaytimesReportAsync(string document, CancellationToken ct);
}

using DoohPlaybackService.Models;

namespace DoohPlaybackService.Interfaces.BusinessLogic.AdServing;

/// <summary>
/// AdServingReportingService logs failures instead of throwing. An ended report reaches the API
/// only if a started report for the same SI-ID came first.
/// </summary>
public interface IAdServingReportingService
{
    /// <summary>
    /// Reports a started ad serving spot. The spot reports that it has actually started being played back (and not only calculated).
    /// </summary>
    /// <param name="siId">SI-ID of spot that started being played back</param>
    /// <param name="ct">Cancellation token</param>
    Task ReportSpotStartedAsync(int siId, CancellationToken ct);

    /// <summary>
    /// Reports an ended ad serving spot. The spot reports that it has actually ended being played back (and not only calculated).
    /// </summary>
    /// <param name="playtime">Corresponding playtime container carrying relevant spot information, e.g. siId, total counts and playback durations</param>
    /// <param name="ct">Cancellation token</param>
    Task ReportSpotEndedAsync(AdServingPlaytime playtime, CancellationToken ct);
}

/*
 * Reports when ad serving spots start and end playback, so the ad serving API and the playtimes
 * store learn about them. Spots whose SI-ID the spot service has not registered are ignored on
 * both paths. On start, the spot is looked up in the shared queue, which also moves it from the
 * planned list to the started list, and a started request is sent. On end, the playtime is first
 * saved through a scoped playtimes reporting service. The spot is then removed from the started
 * list and an ended request carrying CountsAsPlayed is sent, so an end is only reported if the
 * same SI-ID was started before. Failures while looking up, saving or sending are logged and not
 * rethrown.
 */
using DoohPlaybackService.DTOs.AdServing;
using DoohPlaybackService.Interfaces.BusinessLogic.AdServing;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Models;

namespace DoohPlaybackService.BusinessLogic.AdServing;

public class AdServingReportingService : IAdServingReportingService
{
    private readonly ILogger<AdServingReportingService> logger;
    private readonly IAdServingApiClient adServingApiClient;
    private readonly IAdServingSpotQueue adServingSpotQueue;
    private readonly IAdServingSpotService adServingSpotService;
    /// <summary>
    /// Used to open a new scope on every save, so the playtimes reporting service is resolved per
    /// call instead of being held by this class.
    /// </summary>
    private readonly IServiceProvider serviceProvider;

    public AdServingReportingService(
        ILogger<AdServingReportingService> logger,
        IAdServingApiClient adServingApiClient,
        IAdServingSpotQueue adServingSpotQueue,
        IAdServingSpotService adServingSpotService,
        IServiceProvider serviceProvider)
    {
        this.logger = logger;
        this.adServingApiClient = adServingApiClient;
        this.adServingSpotQueue = adServingSpotQueue;
        this.adServingSpotService = adServingSpotService;
        this.serviceProvider = serviceProvider;
    }

    public async Task ReportSpotStartedAsync(int siId, CancellationToken ct)
    {
        // Any failure in the lookup or the API call, including cancellation through ct, ends in
        // the catch below and is only logged.
        try
        {
            // Spot must be an ad serving spot
            if (!adServingSpotService.SpotIsAdServingSpot(siId))
            {
                logger.LogDebug("Starting spot with SI-ID <{SpotInstanceId}> is ignored because it is not an ad serving spot.", siId);
                return;
            }

            // Skip, if corresponding planned spot cannot be found in queue
            var spot = adServingSpotQueue.GetStartedSpot(siId);
            if (spot == null)
            {
                logger.LogWarning(
                    "Ad serving spot with SI-ID <{SpotInstanceId}> started played back but could not be found in queue of planned spots and can therefore not be reported.",
                    siId);
                return;
            }

            // Report spot started
            logger.LogInformation("Attempting to report ad serving spot started for SI-ID <{SpotInstanceId}>, content <{@Spot}>.", siId, spot);
            await adServingApiClient.ReportSpotStartedAsync(spot.ToReportSpotStartedRequest(), ct);
            logger.LogInformation("Reported ad serving spot started for SI-ID <{SpotInstanceId}>.", siId);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to report spot started for SI-ID <{SpotInstanceId}>.", siId);
        }
    }

    /// <summary>
    /// This check sits outside any try block, so an exception thrown by it reaches the caller.
    /// </summary>
    public async Task ReportSpotEndedAsync(AdServingPlaytime playtime, CancellationToken ct)
    {
        // Spot must be an ad serving spot
        if (!adServingSpotService.SpotIsAdServingSpot(playtime.SpotInstanceId))
        {
            logger.LogDebug("Ended spot with SI-ID <{SpotInstanceId}> is ignored because it is not an ad serving spot.", playtime.SpotInstanceId);
            return;
        }

        // Saving comes first and does not depend on the report: a failed save does not stop the
        // API call, and a spot missing from the queue is still saved.
        PersistSpotEnded(playtime);

        await ReportSpotEndedToAdServingApiAsync(playtime, ct);
    }

    private void PersistSpotEnded(AdServingPlaytime playtime)
    {
        try
        {
            // Disposing the scope at the end of the block also disposes the scoped services
            // resolved from it.
            using var scope = serviceProvider.CreateScope();
            var playtimesReportingService = scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();
            playtimesReportingService.AddPlaytime(playtime);
        }
        catch (Exceptions.DuplicatePlayTimeInsertionException exc)
        {
            logger.LogWarning("Unable to save DOOH ad-serving play time. Reason: {Reason}.", exc.Message);
        }
        catch (Exception exception)
        {
            logger.LogError(exception,
                "Failed to save ad serving spot ended for SI-ID <{SpotInstanceId}>, successfully played back <{CountsAsPlayed}> to ad serving playtimes db.",
                playtime.SpotInstanceId, playtime.CountsAsPlayed);
        }
    }

    private async Task ReportSpotEndedToAdServingApiAsync(AdServingPlaytime playtime, CancellationToken ct)
    {
        try
        {
            // Skip, if corresponding started spot cannot be found in queue
            var spot = adServingSpotQueue.DequeueEndedSpot(playtime.SpotInstanceId);
            if (spot == null)
            {
                logger.LogWarning(
                    "Ad serving spot with SI-ID <{SpotInstanceId}> was played back but could not be found in queue of started spots and can therefore not be reported.",
                    playtime.SpotInstanceId);
                return;
            }

            // Report spot
            logger.LogInformation("Attempting to report ad serving spot ended for SI-ID <{SpotInstanceId}>, content <{@Spot}>.", playtime.SpotInstanceId, spot);
            await adServingApiClient.ReportSpotEndedAsync(spot.ToReportSpotEndedRequest(playtime.CountsAsPlayed), ct);
            logger.LogInformation("Reported ad serving spot ended for SI-ID <{SpotInstanceId}>.", playtime.SpotInstanceId);
        }
        catch (Exception exception)
        {
            logger.LogError(exception,
                "Failed to report ad serving spot ended for SI-ID <{SpotInstanceId}>, successfully played back <{CountsAsPlayed}>.", playtime.SpotInstanceId,
                playtime.CountsAsPlayed);
        }
    }
}

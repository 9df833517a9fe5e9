using System.Collections.Concurrent;
using DoohPlaybackService.Communication.Rest.AdServing.Models;
using DoohPlaybackService.DTOs;
using DoohPlaybackService.DTOs.AdServing;
using DoohPlaybackService.Interfaces.BusinessLogic.AdServing;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Utilities;

namespace DoohPlaybackService.BusinessLogic.AdServing;

/// <summary>
/// Gets the next ad serving spot for a screen from the ad serving API while SSP is enabled. A spot
/// is kept only if its SI-ID is also found in that screen's playlist. A kept spot is added to the
/// shared queue, its SI-ID is recorded in a bag, and it is remembered per screen.
/// SpotIsAdServingSpot reads that bag, and GetLastAdServingSpot returns the remembered spot. Live
/// tags named by the configured key switch the API request to its live-tag variant. Errors are
/// logged and turned into null results.
/// </summary>
public class AdServingSpotService : IAdServingSpotService
{
    private readonly ILogger<AdServingSpotService> logger;

    private readonly Config config;

    private readonly IAdServingApiClient adServingApiClient;
    private readonly IAdServingSpotQueue adServingSpotQueue;
    private readonly ITools tools;

    /// <summary>
    /// SI-IDs are only ever added here and never removed, so once a spot is registered it counts as
    /// ad serving for the life of this instance.
    /// </summary>
    private readonly ConcurrentBag<int> adServingSpotInstanceIds = new();

    /// <summary>
    ///     Frontend can call web service multiple times in order to determine next spot for each DOOH screen. In order to
    ///     prevent multiple ad serving spot calculations and to make the result more deterministic, the AdServingSpotService
    ///     service remembers the last returned ad serving spots per DOOH screen and returns these with every frontend call
    ///     until a new spot is calculated.
    /// </summary>
    private readonly List<SiInScreen> lastReturnedAdServingSpots = new()
    {
        new SiInScreen { ScreenNr = 1 },
        new SiInScreen { ScreenNr = 2 }
    };

    public AdServingSpotService(
        IOptionsMonitor<Config> config,
        IAdServingApiClient adServingApiClient,
        IAdServingSpotQueue adServingSpotQueue,
        ILogger<AdServingSpotService> logger,
        ITools tools)
    {
        // The configuration is read once here, so later changes to the options are not seen by
        // this instance.
        this.config = config.CurrentValue;
        this.adServingApiClient = adServingApiClient;
        this.adServingSpotQueue = adServingSpotQueue;
        this.logger = logger;
        this.tools = tools;
    }

    public async Task<SpotInstance?> GetNextAdServingSpotAsync(int screenNr, IEnumerable<LiveTag> liveTags, CancellationToken ct)
    {
        try
        {
            // When SSP is disabled the API is not called at all.
            if (!config.Dooh.EnableSsp)
            {
                logger.LogDebug("SSP is deactivated.");
                return null;
            }

            logger.LogDebug("Attempting to calculate next ad serving spot for screen <{ScreenNr}>.", screenNr);

            var nextSpot = await CalculateNextSpotAsync(screenNr, liveTags, ct);

            logger.LogInformation("Calculated next ad serving spot: SI-ID <{SpotInstanceId}>, name <{SpotName}>.", nextSpot?.SpotInstanceID, nextSpot?.SpotName);
            return nextSpot;
        }
        catch (Exception exception)
        {
            // Every failure yields null, so the caller carries on as if no ad serving spot were
            // available.
            logger.LogError(exception, "Failed to calculate next ad serving spot for screen <{ScreenNr}>.", screenNr);
            return null;
        }
    }

    public SpotInstance? GetLastAdServingSpot(int screenNr)
    {
        try
        {
            if (!config.Dooh.EnableSsp)
            {
                return null;
            }

            // Only screens 1 and 2 have an entry; any other screen number gets null here.
            var lastReturnedAdServingSpot = lastReturnedAdServingSpots.FirstOrDefault(x => x.ScreenNr == screenNr);

            logger.LogDebug("Returning last ad serving spot for screen <{ScreenNr}>: SI-ID <{SpotInstanceID}>.", screenNr,
                lastReturnedAdServingSpot?.Si?.SpotInstanceID);
            return lastReturnedAdServingSpot?.Si;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to get last ad serving spot for screen <{ScreenNr}>", screenNr);
            return null;
        }
    }

    public bool SpotIsAdServingSpot(int siId) => adServingSpotInstanceIds.Contains(siId);

    private async Task<SpotInstance?> CalculateNextSpotAsync(int screenNr, IEnumerable<LiveTag> liveTags, CancellationToken ct = default)
    {
        var spotFromApi = await GetSpotFromApiAsync(screenNr, liveTags, ct);
        logger.LogDebug(
            "Ad serving API returned spot with SI-ID <{SpotInstanceId}>, filename <{SpotFileName}> for screen <{ScreenNr}>.",
            spotFromApi?.SpotInstanceId, spotFromApi?.FileName, screenNr);

        if (spotFromApi == null)
        {
            return null;
        }

        // A spot the API offers that is not in the screen's playlist is dropped before it is
        // queued or registered, so its later start and end are ignored by reporting.
        var spotInPlaylist = tools.GetSpotInstanceFromPlaylistXml(spotFromApi.SpotInstanceId, screenNr);
        if (spotInPlaylist == null)
        {
            logger.LogDebug("SI-ID <{SpotInstanceId}> is not available in playlist for screen <{ScreenNr}>.", spotFromApi.SpotInstanceId, screenNr);
            return null;
        }

        // The queue must hold the spot before playback begins, because the reporting start path
        // looks it up there.
        adServingSpotQueue.Add(spotFromApi);
        RegisterAdServingSpot(spotFromApi.SpotInstanceId);
        // For screen numbers other than 1 or 2 no entry is found, so the spot is still returned
        // but not remembered.
        var lastReturnedAdServingSpot = lastReturnedAdServingSpots.FirstOrDefault(x => x.ScreenNr == screenNr);
        if (lastReturnedAdServingSpot != null)
        {
            // The remembered and returned value is the playlist's SpotInstance, not the API's
            // spot.
            lastReturnedAdServingSpot.Si = spotInPlaylist;
        }

        return spotInPlaylist;
    }

    /// <summary>
    /// Registers an ad serving spot in order to identify it in various places, e.g. when being played back.
    /// </summary>
    private void RegisterAdServingSpot(int spotInstanceId)
    {
        // Avoids adding the same SI-ID to the bag more than once when a spot is calculated
        // repeatedly.
        if (adServingSpotInstanceIds.Contains(spotInstanceId))
        {
            return;
        }

        adServingSpotInstanceIds.Add(spotInstanceId);
    }

    /// <summary>
    ///     Gets spot from ssp
    /// </summary>
    /// <param name="screenNr">Screen number properties that should be attached to the request</param>
    /// <param name="liveTags">Live tags that should be attached to the request</param>
    /// <param name="ct">Cancellation source</param>
    /// <returns>Ad serving spot from API</returns>
    private async Task<AdServingSpot?> GetSpotFromApiAsync(int screenNr, IEnumerable<LiveTag> liveTags, CancellationToken ct = default)
    {
        try
        {
            logger.LogDebug("Attempting to query ad serving spot from API.");
            // Names are matched ordinally, so case matters, and the values of all matching tags
            // are flattened; e.g. tags {key:[a,b]} and {other:[c]} give [a,b] and the live-tag
            // request, while no matching tag gives the plain request.
            var liveTagValues = liveTags.Where(x => string.Equals(x.Name, config.Dooh.SspLiveTagKey, StringComparison.Ordinal))
                .SelectMany(x => x.Values).ToList();
            var spot = liveTagValues.Count == 0
                ? await adServingApiClient.GetNextSpotAsync(screenNr, ct)
                : await adServingApiClient.GetNextSpotWithLiveTagsAsync(screenNr, liveTagValues, ct);

            // A null API response gives null, which the caller treats as no spot.
            return spot?.ToAdServingSpot();
        }
        catch (TaskCanceledException)
        {
            logger.LogWarning("Timeout for querying ad serving spot from API exceeded.");
            return null;
        }
    }
}

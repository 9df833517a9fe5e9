/*
 * Stands in for the ad-serving client with canned spots. GetNextSpotAsync waits a configured delay
 * and then returns a spot only if at least 19 seconds have passed since the last one it returned.
 * It switches between two JSON spots held in configuration. The last-return time and the A/B flag
 * are instance fields shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DoohPlaybackService.Communication.Rest.AdServing.Models;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace DoohPlaybackService.Mocks;

public class MockAdServingApiClient : IAdServingApiClient
{
    private const           int                           ReturnSpotIntervalSeconds = 19;
    private readonly        ILogger<MockAdServingApiClient> logger;
    private readonly        Config                        config;

        private         bool              lastSpotResponseWasA;
    /// <summary>
    /// Starts at MinValue so the first completed call returns a spot; it is updated only when a
    /// spot is returned, never on null replies.
    /// </summary>
    private         DateTime          lastSpotReturn = DateTime.MinValue;

    public MockAdServingApiClient(ILogger<MockAdServingApiClient> logger, IOptionsMonitor<Config> config)
    {
        this.logger = logger;
        this.config = config.CurrentValue;
    }

    public async Task<GetNextSpotResponse> GetNextSpotAsync(int screenNr, CancellationToken ct = default)
    {
        // Make sure a playback spot isn't always available because that could mean that another playback spot is never played
        var returnSpot = lastSpotReturn < DateTime.Now.AddSeconds(-ReturnSpotIntervalSeconds);

        logger.LogInformation("LastSpotReturn: {LastSpotReturn}.", lastSpotReturn);

        var linkedCt = ct.CreateLinkedTokenWithTimeout(config.Dooh.SspApiTimeoutMs);

        // The return-or-not choice is made before this delay, so the gap is measured from the
        // start of the call. If the token is cancelled, Task.Delay throws and neither field
        // changes.
        await Task.Delay(config.Mock.AdServingApiTestMockDelayMs, linkedCt);

        // Example: a spot was returned at 10:00:00. A call at 10:00:15 compares against 09:59:56
        // and gets null; a call at 10:00:20 compares against 10:00:01 and gets a spot.
        if (!returnSpot)
        {
            logger.LogInformation("Not returning any spot.");
            return null;
        }

        logger.LogInformation("Returning mock spot.");
        lastSpotReturn = DateTime.Now;

        // Alternates A, B, A; each reply is newly deserialized from the config JSON.
        return lastSpotResponseWasA ? CreateSpotResponseB() : CreateSpotResponseA();
    }

    public Task<GetNextSpotResponse> GetNextSpotWithLiveTagsAsync(int screenNr, IEnumerable<string> liveTags, CancellationToken ct = default)
    {
        throw new NotSupportedException();
    }

    public Task ReportSpotEndedAsync(ReportSpotEndedRequest spot, CancellationToken ct)
    {
        logger.LogInformation("Reporting spot ended: <{@Spot}>.", spot);

        return Task.CompletedTask;
    }

    public Task ReportSpotStartedAsync(ReportSpotStartedRequest spot, CancellationToken ct)
    {
        logger.LogInformation("Reporting spot started: <{@Spot}>.", spot);

        return Task.CompletedTask;
    }

    private GetNextSpotResponse CreateSpotResponseA()
    {
        lastSpotResponseWasA = true;

        return JsonConvert.DeserializeObject<GetNextSpotResponse>(config.Mock.AdServingApiMockSpotA);
    }

    private GetNextSpotResponse CreateSpotResponseB()
    {
        lastSpotResponseWasA = false;

        return JsonConvert.DeserializeObject<GetNextSpotResponse>(config.Mock.AdServingApiMockSpotB);
    }
}

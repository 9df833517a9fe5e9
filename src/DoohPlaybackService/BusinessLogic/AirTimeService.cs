/*
 * Decides whether another spot may be played. It compares the seconds already spent on DOOH and
 * ad-serving spots within a trailing window against a percentage share of that window. The window
 * starts at the later of service start-up and now minus SspLookBehindSeconds. Playout totals come
 * from a reporting service resolved in a fresh scope on each call, and the percentage comes from
 * the UDC service.
 */
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Interfaces.Utilities;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;
using System.Linq;

namespace DoohPlaybackService.BusinessLogic;

public class AirTimeService : IAirTimeService
{
    private readonly ILogger<AirTimeService> logger;
    private readonly Config config;
    private readonly IUdcService udcService;
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Taken once from ITools in the constructor, so playout from before start-up is never part of
    /// the window.
    /// </summary>
    private readonly DateTime startUpDateTime;

    public AirTimeService(IOptions<Config> config,
                          ILogger<AirTimeService> logger,
                          IUdcService udcService,
                          ITools tools,
                          IServiceProvider serviceProvider)
    {
        this.config = config?.Value ?? throw new ArgumentNullException(nameof(config));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.udcService = udcService ?? throw new ArgumentNullException(nameof(udcService));
        this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        if (tools == null) throw new ArgumentNullException(nameof(tools));
        startUpDateTime = tools.DateTimeNow();
    }

    public bool CheckIfAirTimeIsAvailable()
    {
        // Shortly after start-up the window is shorter than SspLookBehindSeconds, but the budget
        // below still uses the full length: 60 s after start with a 600 s setting, only 60 s of
        // playout are measured against the whole 600 s budget.
        var fromTime = new[] { startUpDateTime, DateTime.Now.AddSeconds(-config.Dooh.SspLookBehindSeconds) }.Max();
        // The scope and everything resolved from it are disposed when the method returns.
        using var serviceScope = serviceProvider.CreateScope();
        var playtimesReportingService = serviceScope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();
        var doohPlayoutSeconds = playtimesReportingService.GetDoohSpotPlayoutSeconds(fromTime);
        var adServingPlayoutSeconds = playtimesReportingService.GetAdServingSpotPlayoutSeconds(fromTime);
        var airTimeRatio = udcService.GetAirTimeRatioPercentage();
        // A ratio of 0 or below never allows a spot, and 100 or above always does. Otherwise, a
        // 600 s look-behind at 25 % gives a 150 s budget, so 100 + 40 = 140 s played allows
        // another spot, while 150 s does not.
        var furtherSpotAllowed = airTimeRatio > 0 && (airTimeRatio >= 100 ||
                                                      doohPlayoutSeconds + adServingPlayoutSeconds <
                                                      config.Dooh.SspLookBehindSeconds * airTimeRatio / 100);

        logger.LogDebug(
            "SspLookBehindSeconds <{SspLookBehindSeconds}>, doohPlayoutSeconds <{doohPlayoutSeconds}>, adServingPlayoutSeconds <{adServingPlayoutSeconds}>, airTimeRatio <{airTimeRatio}>, furtherSpotAllowed <{furtherSpotAllowed}>",
            config.Dooh.SspLookBehindSeconds, doohPlayoutSeconds, adServingPlayoutSeconds, airTimeRatio,
            furtherSpotAllowed);

        return furtherSpotAllowed;
    }
}

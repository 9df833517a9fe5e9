/*
 * Runs as a hosted service that periodically reports pending playtimes to a reporting server. On
 * start it migrates the database once through a scoped IPlaytimesReportingService, then loops
 * until cancelled. Each pass deletes old playtimes, collects those still to send, posts them as a
 * single camel-case JSON document and marks them as sent. The loop waits the configured interval
 * between passes, and any failure in a pass is logged rather than ending the loop.
 */
using DoohPlaybackService.DTOs.Reporting;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Models;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace DoohPlaybackService.Services;

public class PlaytimesReportingBackgroundService : BackgroundService
{
    private readonly ILogger<PlaytimesReportingBackgroundService> logger;
    private readonly Config config;
    private readonly IReportingServerClient reportingServerClient;
    private readonly IServiceProvider serviceProvider;

    public PlaytimesReportingBackgroundService(ILogger<PlaytimesReportingBackgroundService> logger,
        IOptionsMonitor<Config> config, IReportingServerClient reportingServerClient,
        IServiceProvider serviceProvider)
    {
        this.logger = logger;
        // Only the value at construction is kept, so later configuration changes do not reach this
        // service.
        this.config = config.CurrentValue;
        this.reportingServerClient = reportingServerClient;
        this.serviceProvider = serviceProvider;
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Stopped hosted service <PlaytimesReportingBackgroundService>.");
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// The loop runs on the thread pool because it does synchronous migration and blocking waits
    /// that would otherwise hold up the calling thread.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) =>
        await Task.Run(() => ExecuteTaskAsync(stoppingToken), stoppingToken);

    private async Task ExecuteTaskAsync(CancellationToken stoppingToken = new())
    {
        logger.LogInformation("Started hosted service <{Name}>.", nameof(PlaytimesReportingBackgroundService));
        logger.LogInformation("Attempting to migrate database.");
        Migrate();
        while (!stoppingToken.IsCancellationRequested)
        {
            // Calculate, send and update playtimes
            await DoWorkAsync(stoppingToken);
            // This blocks for the interval in milliseconds (for example 30 seconds gives 30000)
            // but returns early once the token is cancelled, so shutdown does not wait out the
            // full delay.
            stoppingToken.WaitHandle.WaitOne(config.Dooh.SendDoohPlaytimesReportIntervalSeconds * 1000);
        }

        logger.LogInformation("Hosted service <{Name}> was terminated by cancellation token.",
            nameof(PlaytimesReportingBackgroundService));
    }

    private async Task DoWorkAsync(CancellationToken cancellationToken = new())
    {
        logger.LogInformation("Attempting to calculate, send and update playtimes.");
        try
        {
            // A new scope per pass gives each cycle fresh scoped dependencies, which are disposed
            // when the pass ends.
            using var scope = serviceProvider.CreateScope();
            var playtimesReportingService = scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();
            playtimesReportingService.DeleteOldPlaytimesFromDb();
            var playtimes = playtimesReportingService.GetPlaytimesToSend();
            if (playtimes.Count == 0)
            {
                logger.LogInformation("No new playtimes to send to server.");
                return;
            }

            await SendPlaytimesAsync(playtimes, cancellationToken);
            // This is reached only if sending did not throw, so playtimes from a failed send are
            // not marked and are picked up again on the next pass.
            playtimesReportingService.UpdateSentPlaytimes(playtimes);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to send or update playtimes reports. ");
        }
    }

    private async Task SendPlaytimesAsync(List<SiPlaytime> playtimes, CancellationToken cancellationToken = new())
    {
        logger.LogInformation("Try to send playtimes report to server.");

        try
        {
            var document = GetDocument(playtimes);
            await reportingServerClient.SendPlaytimesReportAsync(document, cancellationToken);
            logger.LogInformation("Successfully sent playtimes to server.");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to send playtimes to server. ");
            // The rethrow stops DoWorkAsync before it marks the batch as sent.
            throw;
        }
    }

    private string GetDocument(List<SiPlaytime> playtimes)
    {
        // From and To are the earliest and latest StartingTime in the batch. For example, 09:00,
        // 11:30 and 10:15 give From 09:00 and To 11:30. The list is never empty here, so MinBy and
        // MaxBy find a value.
        var reportingDocument = new ReportingDocument()
        {
            Entries = new List<ReportingDocumentEntry>(),
            From = playtimes.MinBy(x => x.StartingTime)?.StartingTime.ToIsoDate(),
            To = playtimes.MaxBy(x => x.StartingTime)?.StartingTime.ToIsoDate()
        };

        // Every entry in one document shares this single send-time timestamp.
        var timestamp = DateTime.Now.ToIsoDate();

        foreach (var playtime in playtimes)
        {
            reportingDocument.Entries.Add(
                new ReportingDocumentEntry()
                {
                    Data = playtime.ToGenericReportingSiPlaytime(),
                    ReportId = config.DoohPlaybackService.ReportingId,
                    Timestamp = timestamp,
                });
        }

        return JsonConvert.SerializeObject(reportingDocument, StaticTools.GetCamelCaseSerializerSettings());
    }

    private void Migrate()
    {
        // This call is outside any try block, so a migration failure escapes ExecuteTaskAsync
        // before the loop starts.
        using var scope = serviceProvider.CreateScope();
        var playtimesReportingService = scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();
        playtimesReportingService.Migrate();
    }
}

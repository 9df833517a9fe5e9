/*
 * Runs the service's HTTP clients against a local loopback server: sending playtime reports,
 * asking an ad-serving API for a spot, and reporting when that spot starts and ends. Each test
 * starts a server on a free port, builds the program's services with both server ports pointed at
 * it, and then reads the requests the server recorded. The server's handler gets the method and
 * path and returns a status and body, so a test can make it fail, answer slowly or return nothing.
 */
using System.Text.Json.Nodes;
using DoohPlaybackService.BusinessLogic.AdServing;
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.BusinessLogic.AdServing;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Models;
using DoohPlaybackService.Services;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DoohPlaybackService.Tests;

public class ServerClientsTests
{
    private const string AdServingPath = "/gv2/webservices/AdServingApi/DOOH";
    private const string AdSpot = "{\"SpotId\":701,\"SpotInstanceId\":3001,\"FileName\":\"ad-a.jpg\",\"SpotDuration\":10}";

    /// <summary>
    /// Reporting and ad serving share one port, so one loopback server takes both kinds of request.
    /// Entries in settings are applied over these values.
    /// </summary>
    private static TestServices CreateServices(int serverPort, Dictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?>
        {
            ["Common:Server"] = "127.0.0.1",
            ["DoohPlaybackService:ReportingServerPort"] = serverPort.ToString(),
            ["DoohPlaybackService:AdServingServerPort"] = serverPort.ToString(),
            ["DoohPlaybackService:ReportingId"] = "box-17",
            ["DoohPlaybackService:ServerReportingGuid"] = "6f1c1b9e-8a57-4a5c-9a51-0c1f7f2a1e11",
            ["Dooh:EnableSsp"] = "true",
            ["Dooh:SendDoohPlaytimesReportIntervalSeconds"] = "1",
        };
        return new TestServices(values, settings);
    }

    [Fact]
    public void PlaytimesReachTheServerAsOneDocumentAndAreMarkedSentOnlyWhenAccepted()
    {
        // The server lambda reads this local each time, so changing it later changes what the next
        // requests get.
        var status = 500;
        using var server = new LoopbackServer(LoopbackServer.FreePort(), (_, _) => (status, string.Empty));
        using var services = CreateServices(server.Port);
        var start = DateTime.Now.AddMinutes(-1);
        // The row is written in a short-lived scope because the DbContext is scoped, and with
        // scope validation on it cannot come from the root provider.
        using (var scope = services.Provider.CreateScope())
        {
            var playtimes = scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>();
            playtimes.Migrate();
            playtimes.AddPlaytime(new SiPlaytime
            {
                SpotId = 602, SpotInstanceId = 2002, ScreenNumber = 1, StartingTime = start, FinishTime = start.AddSeconds(10),
                DateId = StaticTools.GetDateId(start), AcutalPlaytimes = 3, TargetPlaytimes = 100, FillUpPlaytimes = 1, CountsAsPlayed = true
            });
        }

        var reporting = services.Provider.GetServices<IHostedService>().OfType<PlaytimesReportingBackgroundService>().Single();
        reporting.StartAsync(CancellationToken.None).GetAwaiter().GetResult();

        // Two or more requests while the server answers 500 show that the service sends again
        // after a failure; the row is checked only after that.
        TestServices.Until(() => server.Requests.Count >= 2);
        Assert.False(SentToServer(services));

        status = 200;
        TestServices.Until(() => SentToServer(services));

        // Last is the request that got 200, since the row was marked sent only then.
        var (method, path, body) = server.Requests.Last();
        Assert.Equal(("POST", "/gv2/webservices/GenericReporting/6f1c1b9e-8a57-4a5c-9a51-0c1f7f2a1e11"), (method, path));
        // The body holds an entries array, and a single unsent row gives exactly one entry.
        var entry = Assert.Single(JsonNode.Parse(body)!["entries"]!.AsArray())!;
        Assert.Equal("box-17", (string?)entry["reportId"]);
        Assert.Equal((2002, 3, 100, 1), ((int)entry["data"]!["spotInstanceId"]!, (int)entry["data"]!["actualPlaytimes"]!,
            (int)entry["data"]!["targetPlaytimes"]!, (int)entry["data"]!["fillUpPlaytimes"]!));

        reporting.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        // ExecuteTask has finished after StopAsync returns, so the loop ends when it is stopped.
        Assert.True(reporting.ExecuteTask!.IsCompleted);
    }

    /// <summary>
    /// A new scope gives a new DbContext on each call, so each poll reads the stored flag.
    /// </summary>
    private static bool SentToServer(TestServices services)
    {
        using var scope = services.Provider.CreateScope();
        // Single throws unless the table holds exactly one row, the one the test inserted.
        return scope.ServiceProvider.GetRequiredService<PlaytimesDbContext>().SiPlaytimes.Single().SentToServer;
    }

    [Fact]
    public void AdServingSpotIsPlannedWhenNoDoohSpotIsDueAndItsStartAndEndAreReported()
    {
        // Only paths with /NextSpot get the spot JSON; SpotStarted and SpotEnded get 200 with an
        // empty body.
        using var api = new LoopbackServer(LoopbackServer.FreePort(), (_, path) => (200, path.Contains("/NextSpot") ? AdSpot : string.Empty));
        using var services = CreateServices(api.Port);
        PlayerFiles.Write(services);
        using var player = PlayerFiles.WebServices(() => PlayerFiles.UdcV2());
        using (var scope = services.Provider.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>().Migrate();
        }

        // Both lists are empty, so no DOOH spot or live tag is passed in and the calculator falls
        // back to the ad-serving API.
        var spot = services.Get<ISpotCalculator>().GetNextSpot(1, 1, 1001, 1002, new List<SiPlaybackInScreenSplit>(), new List<LiveTag>());

        Assert.Equal("3001", spot.SpotInstance!.SpotInstanceID);
        Assert.True(services.Get<IAdServingSpotService>().SpotIsAdServingSpot(3001));
        Assert.Equal("3001", ((AdServingSpotService)services.Get<IAdServingSpotService>()).GetLastAdServingSpot(1)?.SpotInstanceID);
        // With no live tags the spot is requested by GET, unlike the POST in the live-tag test.
        Assert.Contains(api.Requests, x => x.Method == "GET" && x.PathAndQuery == $"{AdServingPath}/NextSpot?screenNr=1&api-version=1.1");

        var reporting = services.Get<IAdServingReportingService>();
        reporting.ReportSpotStartedAsync(3001, CancellationToken.None).GetAwaiter().GetResult();
        // CountsAsPlayed false is expected to show up as NotPlayed in the SpotEnded body.
        reporting.ReportSpotEndedAsync(new AdServingPlaytime { SpotInstanceId = 3001, ScreenNumber = 1, CountsAsPlayed = false }, CancellationToken.None)
            .GetAwaiter().GetResult();

        var started = JsonNode.Parse(api.Requests.Single(x => x.PathAndQuery == $"{AdServingPath}/SpotStarted").Body)!;
        var ended = JsonNode.Parse(api.Requests.Single(x => x.PathAndQuery == $"{AdServingPath}/SpotEnded").Body)!;
        Assert.Equal(3001, (int)started["spotInstanceId"]!);
        Assert.Equal(3001, (int)ended["spot"]!["spotInstanceId"]!);
        Assert.Equal((int)Communication.Rest.AdServing.Models.SpotPlaybackResult.NotPlayed, (int)ended["playbackResult"]!);
    }

    [Fact]
    public void SlowAdServingApiGivesNoSpot()
    {
        // Each answer takes one second, five times the 200 ms timeout set below, so the client
        // gives up before the reply arrives.
        using var api = new LoopbackServer(LoopbackServer.FreePort(), (_, _) =>
        {
            Thread.Sleep(1000);
            return (200, AdSpot);
        });
        using var services = CreateServices(api.Port, new() { ["Dooh:SspApiTimeoutMs"] = "200" });
        PlayerFiles.Write(services);

        var spot = services.Get<IAdServingSpotService>().GetNextAdServingSpotAsync(1, new List<LiveTag>(), CancellationToken.None).GetAwaiter().GetResult();

        Assert.Null(spot);
        // The timed-out spot is not recorded as an ad-serving spot, so instance 3001 stays
        // unknown.
        Assert.False(services.Get<IAdServingSpotService>().SpotIsAdServingSpot(3001));
    }

    [Fact]
    public void LiveTagsOfTheSspKeyGoWithTheRequest()
    {
        // 204 with no body means the API has no spot, so the call returns null.
        using var api = new LoopbackServer(LoopbackServer.FreePort(), (_, _) => (204, string.Empty));
        using var services = CreateServices(api.Port);
        var liveTags = new List<LiveTag>
        {
            new() { Name = "ADV_SEGMENTS", Values = new List<string> { "sports", "music" } },
            new() { Name = "WEATHER", Values = new List<string> { "rain" } }
        };

        var spot = services.Get<IAdServingSpotService>().GetNextAdServingSpotAsync(1, liveTags, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Null(spot);
        var request = Assert.Single(api.Requests);
        Assert.Equal(("POST", $"{AdServingPath}/NextSpot?screenNr=1&api-version=1.1"), (request.Method, request.PathAndQuery));
        // Only the values of ADV_SEGMENTS are sent, as a plain JSON array; the WEATHER tag is left
        // out of the body.
        Assert.Equal(new[] { "sports", "music" }, JsonNode.Parse(request.Body)!.AsArray().Select(x => (string?)x));
    }
}

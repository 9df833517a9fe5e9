/*
 * Tests that drive a started DoohService end to end over MQTT. Each test builds a Running, which
 * starts a mosquitto broker, a loopback server for the player's web services and the program's
 * services pointed at that broker. Running also writes the player's files, migrates the playtimes
 * database and starts the hosted service. A test then publishes player topics through the broker's
 * recording client and polls one of four things: the recorded messages, ITorriviaHandler's live
 * tags snapshots, the playtimes table or the captured log lines. Dispose stops the service before
 * the services, the broker and the server are torn down.
 */
using DoohPlaybackService.Interfaces.BusinessLogic.Torrivia;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Models;
using DoohPlaybackService.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DoohPlaybackService.Tests;

public class DoohServiceTests
{
    /// <summary>
    /// Global live tags with ADV_SEGMENTS = sports, the tag these tests expect to bring SI 2003
    /// into the plan.
    /// </summary>
    private const string LiveTags = "{\"data\":{\"liveTags\":[{\"name\":\"ADV_SEGMENTS\",\"values\":[\"sports\"]}]}}";

    [Fact]
    public void StartedServiceSubscribesNewSplitsAndAgainAfterAReconnect()
    {
        using var run = new Running();
        // This first PlanSpot shows that screen 1 split 1 was subscribed when the service started.
        run.PlanSpot();

        // The files for screen 2 are written only after the start, so the planning on screen 2's
        // topics passes only if the running service picks up the new split.
        PlayerFiles.Write(run.Services, screenNr: 2);
        run.PlanSpot("gf/player/state/screen/2/split/1/spotToBePlayed", "gf/player/event/screen/2/split/1/spotStart",
            "gf/player/command/screen/2/split/1/plannedSpots");

        // Stop and Start reuse the same port. The restart drops the service's connection, so the
        // last PlanSpot passes only after the service reconnects and subscribes again. Running
        // sets the reconnection interval to 1 second.
        run.Broker.Stop();
        run.Broker.Start();
        run.PlanSpot();
    }

    [Fact]
    public void SpotStartPublishesTheCalculatedDoohSpot()
    {
        using var run = new Running();

        // PlanSpot keeps sending until a plannedSpots command carries SI 2002. UDC V2 gives SI
        // 2002 a TargetPlaytimesSec of 2.
        var (_, payload) = run.PlanSpot(until: x => x.Payload.Contains("\"spotInstanceID\":\"2002\""));

        Assert.Contains("\"gfMqttVersion\":\"1.0\"", payload);
        Assert.Contains("\"senderId\":\"DoohPlaybackService\"", payload);
        Assert.Contains("\"param\":\"syncIteration=", payload);
    }

    [Fact]
    public void SpotStartPlansTheMockAdServingSpotWhenNoDoohSpotIsDue()
    {
        // These entries are passed to TestServices as the second settings dictionary, next to
        // Running's base values.
        using var run = new Running(new() { ["Dooh:EnableSsp"] = "true", ["Mock:MockAdServingApi"] = "true" });

        run.PlanSpot(until: x => x.Payload.Contains("\"spotInstanceID\":\"6012\""));
    }

    [Fact]
    public void SyncFollowerPlansNoSpot()
    {
        // Sync group 0 with screen 2 split 1 as the manual master, so the screen 1 events below
        // come from a split that is not the master.
        using var run = new Running(new()
        {
            ["Player:SyncGroup"] = "0", ["Player:SyncMasterAlgorithm"] = "MANUAL", ["Player:SyncMasterScreen"] = "2", ["Player:SyncMasterSplit"] = "1"
        });
        // StoreSnapshot waits until its snapshot is stored. The first call makes sure the service
        // is subscribed before the spot events are sent. The second call makes sure those events
        // were handled before the absence check runs.
        run.StoreSnapshot(DateTime.Now);

        // The events are sent only once here, unlike in PlanSpot, because no planned spot is
        // expected as an answer.
        run.Broker.Publish(PlayerFiles.SpotToBePlayed, PlayerFiles.SpotEvent(1002));
        run.Broker.Publish(PlayerFiles.SpotStart, PlayerFiles.SpotEvent(1001));
        run.StoreSnapshot(DateTime.Now);

        Assert.DoesNotContain(run.Broker.Messages, x => x.Topic == PlayerFiles.PlannedSpotsCommand);
    }

    [Fact]
    public void SpotWillEndSoonStopsUpdatesUntilTheNextSpotStart()
    {
        using var run = new Running();
        run.PlanSpot();

        run.Broker.Publish("gf/player/event/screen/1/split/1/spotWillEndSoon", "{\"data\":{}}");
        run.Broker.Publish("gf/player/state/global/liveTags", LiveTags);
        // The sleep gives the service time to react, since Running sets live tags throttling to 50
        // ms. Without it, the absence check could pass before the live tags were handled.
        Thread.Sleep(1500);
        Assert.DoesNotContain(run.Broker.Messages, x => x.Payload.Contains("\"spotInstanceID\":\"2003\""));

        // The next spotStart ends the pause, and the live tags sent earlier now lead to SI 2003.
        run.PlanSpot(until: x => x.Payload.Contains("\"spotInstanceID\":\"2003\""));
    }

    [Fact]
    public void LiveTagsReplaceThePlannedSpotAndOldSnapshotsAreCleaned()
    {
        using var run = new Running();
        run.PlanSpot();
        // Two snapshots: one an hour old and one with the current time. Only the current one is
        // expected to survive the cleanup and to be reported.
        var old = run.StoreSnapshot(DateTime.Now.AddHours(-1));
        var relevant = run.StoreSnapshot(DateTime.Now);

        // Live tags alone, with no spot event, are expected to replan the split.
        run.Broker.Publish("gf/player/state/global/liveTags", LiveTags);

        run.Broker.WaitFor(x => x.Topic == PlayerFiles.PlannedSpotsCommand && x.Payload.Contains("\"spotInstanceID\":\"2003\""));
        // The plannedLiveTagDoohSpot message must name SI 2003 and the guid of the current
        // snapshot, not the hour-old one.
        var (_, plannedLiveTagSpot) = run.Broker.WaitFor(x => x.Topic == "gf/torrivia/plannedLiveTagDoohSpot");
        Assert.Contains("\"plannedSiId\":2003", plannedLiveTagSpot);
        Assert.Contains($"\"relevantPersonsGuid\":\"{relevant}\"", plannedLiveTagSpot);

        var snapshots = run.Services.Get<ITorriviaHandler>().LiveTagsSnapshots;
        TestServices.Until(() => !snapshots.ContainsKey(old));
        Assert.True(snapshots.ContainsKey(relevant));
    }

    [Fact]
    public void SpotEndOfADoohSpotIsOnePlaytimeWithItsCounts()
    {
        using var run = new Running();
        var start = DateTime.Now.AddMinutes(-1);

        // The same spotEnd is sent again until one row exists, because the service may not have
        // subscribed yet when the first one goes out.
        TestServices.Until(() =>
        {
            run.Broker.Publish("gf/player/event/screen/1/split/1/spotEnd", SpotEnd(2002, start, fillUp: false));
            return run.Playtimes().Count == 1;
        });
        // A second end of the same SI, 20 seconds later and marked as fill-up.
        run.Broker.Publish("gf/player/event/screen/1/split/1/spotEnd", SpotEnd(2002, start.AddSeconds(20), fillUp: true));
        TestServices.Until(() => run.Playtimes().Count == 2);

        var playtimes = run.Playtimes().OrderBy(x => x.StartingTime).ToList();
        // Target 100 is today's TargetPlaytimesPerDay for SI 2002 in UDC V2. The counts add up
        // across the two rows: actual goes 1 then 2, and fill-up goes 0 then 1 after the fill-up
        // end.
        Assert.Equal((1, 100, 0), (playtimes[0].AcutalPlaytimes, playtimes[0].TargetPlaytimes, playtimes[0].FillUpPlaytimes));
        Assert.Equal((2, 100, 1), (playtimes[1].AcutalPlaytimes, playtimes[1].TargetPlaytimes, playtimes[1].FillUpPlaytimes));
    }

    [Fact]
    public void PlannedSpotsResponseAndStateAreLogged()
    {
        using var run = new Running();

        TestServices.Until(() =>
        {
            // A plannedSpots response with status 400 and a plannedSpots state. Both are sent
            // again every 200 ms until the log lines show the formatted response and the state.
            run.Broker.Publish("gf/player/response/screen/1/split/1/plannedSpots", "{\"statusCode\":400,\"errorMessage\":\"unknown spot\"}");
            run.Broker.Publish("gf/player/state/screen/1/split/1/plannedSpots", "{\"data\":{\"spots\":[]}}");
            Thread.Sleep(200);
            return run.Services.Log.Lines.Any(x => x.Contains("status code <400>, error message <unknown spot>"))
                   && run.Services.Log.Lines.Any(x => x.Contains("Planned spots state") && x.Contains("spots"));
        });
    }

    /// <summary>
    /// The doubled braces are literal braces of the interpolated string. The bool is lower-cased
    /// because bool.ToString gives "True" or "False", which is not valid JSON. finishTime is start
    /// + 10 s, matching playtime 10.
    /// </summary>
    private static string SpotEnd(int siId, DateTime start, bool fillUp)
        => $"{{\"data\":{{\"spot\":{{\"spotInstanceID\":{siId},\"spotID\":1,\"customData\":{{\"isDoohFillUp\":{fillUp.ToString().ToLowerInvariant()}}}}}," +
           $"\"startingTime\":\"{start:yyyy-MM-ddTHH:mm:ss}\",\"finishTime\":\"{start.AddSeconds(10):yyyy-MM-ddTHH:mm:ss}\",\"countsAsPlayed\":true,\"playtime\":10}}}}";

    /// <summary>
    ///     DoohService of the program's DI, started against a mosquitto of the test and the player's web services.
    /// </summary>
    private sealed class Running : IDisposable
    {
        /// <summary>
        /// This server binds the fixed player port 29081, so two Running instances cannot live at
        /// the same time. PlayerFiles disables test parallelization for that reason.
        /// </summary>
        private readonly LoopbackServer player = PlayerFiles.WebServices(() => PlayerFiles.UdcV2());
        private readonly DoohService service;

        public Running(Dictionary<string, string?>? settings = null)
        {
            Broker = new Mosquitto();
            // The short topics update, reconnection and throttling settings keep the polling waits
            // of the tests within seconds.
            var values = new Dictionary<string, string?>
            {
                ["Common:MqttHost"] = "127.0.0.1",
                ["Common:MqttPort"] = Broker.Port.ToString(),
                ["DoohPlaybackService:MqttTopicsUpdateSec"] = "1",
                ["DoohPlaybackService:MqttReconnectionIntervalSec"] = "1",
                ["DoohPlaybackService:LiveTagsThrottlingMs"] = "50",
            };
            Services = new TestServices(values, settings);
            // The player's files are written before the hosted service starts, so it finds screen
            // 1 at its start.
            PlayerFiles.Write(Services);
            // The reporting service is resolved in a scope that is disposed at once. The database
            // is migrated before the service can write playtimes.
            using (var scope = Services.Provider.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<IPlaytimesReportingService>().Migrate();
            }

            // This takes the DoohService instance that DI holds, so the test starts the very
            // object the provider manages. Single throws if there is no such service or more than
            // one.
            service = Services.Provider.GetServices<IHostedService>().OfType<DoohService>().Single();
            service.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public Mosquitto Broker { get; }

        public TestServices Services { get; }

        /// <summary>
        ///     Sends spotToBePlayed and spotStart until a planned spot (that matches) is published.
        /// </summary>
        public (string Topic, string Payload) PlanSpot(string toBePlayedTopic = PlayerFiles.SpotToBePlayed, string startTopic = PlayerFiles.SpotStart,
            string commandTopic = PlayerFiles.PlannedSpotsCommand, Func<(string Topic, string Payload), bool>? until = null)
        {
            // Clearing the messages keeps a plan from an earlier step from counting as the answer
            // to this one.
            Broker.Messages.Clear();
            (string, string) planned = default;
            TestServices.Until(() =>
            {
                Broker.Publish(toBePlayedTopic, PlayerFiles.SpotEvent(1002));
                Broker.Publish(startTopic, PlayerFiles.SpotEvent(1001));
                // 300 ms per round, so each round's command has time to arrive before the check.
                Thread.Sleep(300);
                // With no until filter, any command on commandTopic matches. A default tuple means
                // nothing was found yet.
                planned = Broker.Messages.FirstOrDefault(x => x.Topic == commandTopic && (until?.Invoke(x) ?? true));
                return planned != default;
            });
            return planned;
        }

        /// <summary>
        ///     Publishes a live tags snapshot until it is stored, i.e. all messages before it were handled.
        /// </summary>
        public Guid StoreSnapshot(DateTime timeStamp)
        {
            // A new guid per call, so the key identifies exactly this snapshot.
            var guid = Guid.NewGuid();
            var snapshots = Services.Get<ITorriviaHandler>().LiveTagsSnapshots;
            TestServices.Until(() =>
            {
                Broker.Publish("gf/torrivia/liveTagSnapshots",
                    $"{{\"timeStamp\":\"{timeStamp:yyyy-MM-ddTHH:mm:ss}\",\"guid\":\"{guid}\",\"liveTags\":[{{\"name\":\"ADV_SEGMENTS\",\"values\":[\"sports\"]}}]}}");
                Thread.Sleep(100);
                return snapshots.ContainsKey(guid);
            });
            return guid;
        }

        public List<SiPlaytime> Playtimes()
        {
            // A new scope and DbContext on each call, so the rows are read fresh from the
            // database.
            using var scope = Services.Provider.CreateScope();
            return scope.ServiceProvider.GetRequiredService<PlaytimesDbContext>().SiPlaytimes.ToList();
        }

        public void Dispose()
        {
            // The service is stopped first, while its services and the broker still exist.
            service.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            Services.Dispose();
            Broker.Dispose();
            player.Dispose();
        }
    }
}

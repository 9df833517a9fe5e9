/*
 * Tests IUdcService reading both UDC formats through the player's web services with a 1 second
 * cache. Also tests ISpotCalculator choosing a spot instance by the player's location and screen
 * categories.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.Services;

namespace DoohPlaybackService.Tests;

public class PlayerWebServicesTests
{
    [Fact]
    public void UdcDataOfBothVersionsComesThroughThePlayerClientAndItsCache()
    {
        using var services = new TestServices(new() { ["DoohPlaybackService:PlayerWebServicesCacheSeconds"] = "1" });
        var udc = PlayerFiles.UdcV2(airTimeRatio: 40);
        using var player = PlayerFiles.WebServices(() => udc);
        var udcService = services.Get<IUdcService>();

        var v2 = udcService.GetUdcData();
        Assert.Equal(new[] { 2002, 2003 }, v2.SpotInstances.Select(x => x.SiId));
        Assert.Equal(2, v2.SpotInstances[0].TargetPlaytimesSec);
        // 40 comes from leaf location 3, not from parent location 2, which has 10.
        Assert.Equal(40, udcService.GetAirTimeRatioPercentage());
        Assert.Equal(100, udcService.GetTargetPlaytimesPerDay(2003));
        // The later calls read the cached data, so playback.json was fetched only once.
        Assert.Single(player.Requests, x => x.PathAndQuery == "/UniversalData/playback.json");

        // The server's lambda reads udc each time, so this swaps what it serves. The 1.5 second
        // sleep outlasts the 1 second cache, so the next call fetches V1.
        udc = PlayerFiles.UdcV1();
        Thread.Sleep(1500);

        var v1 = udcService.GetUdcData();
        Assert.Equal(new[] { 2003, 2004, 2005 }, v1.SpotInstances.Select(x => x.SiId));
        Assert.Equal(3, v1.SpotInstances[0].CategoryGroups[0].LocationId);
        // V1 carries no LocationCategoryProperties, and the ratio is expected to be 100.
        Assert.Equal(100, v1.AirTimeRatio);
    }

    [Fact]
    public void ThePlayersLocationsAndScreenCategoriesDecideWhichSpotInstancesArePlanned()
    {
        using var services = new TestServices();
        PlayerFiles.Write(services);
        using var player = PlayerFiles.WebServices(PlayerFiles.UdcV1);
        var liveTags = new List<LiveTag> { new() { Name = "ADV_SEGMENTS", Values = new List<string> { "sports" } } };

        var spot = services.Get<ISpotCalculator>().GetNextSpot(1, 1, 1001, 1002, new List<SiPlaybackInScreenSplit>(), liveTags);

        // 2004 and 2005 have the higher priority 5 but are expected to be left out. 2004's
        // location 9 is not in master details, and 2005's category 2 has no screens.
        Assert.Equal("2003", spot.SpotInstance!.SpotInstanceID);
    }
}

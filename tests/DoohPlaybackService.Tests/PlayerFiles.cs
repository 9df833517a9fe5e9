/*
 * Shared test data for the player. It holds screen 1 split 1's topics, master details, a writer
 * for a screen's playlist and today's play time, builders for both UDC formats dated today, and a
 * loopback server answering the three player routes on PlayerPort. LogLines gathers every
 * formatted log line. The assembly attribute turns off parallel tests, because every WebServices
 * server binds the same fixed port.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DoohPlaybackService.Tests;

/// <summary>
///     The player's data in the test's folder, its web services (on the player's port) and its UDC files.
/// </summary>
internal static class PlayerFiles
{
    public const string SpotToBePlayed = "gf/player/state/screen/1/split/1/spotToBePlayed";
    public const string SpotStart = "gf/player/event/screen/1/split/1/spotStart";
    public const string PlannedSpotsCommand = "gf/player/command/screen/1/split/1/plannedSpots";

    /// <summary>
    /// Category 1 holds screens 1 and 2, and category 2 none. Locations chain 3 to 2 to 1, so 3 is
    /// the leaf.
    /// </summary>
    public const string MasterDetails =
        "{\"categories\":[{\"id\":1,\"screens\":[1,2]},{\"id\":2,\"screens\":[]}],\"locations\":[{\"id\":1,\"parentId\":0},{\"id\":2,\"parentId\":1},{\"id\":3,\"parentId\":2}]}";

    /// <summary>
    /// The local date, so the UDC targets and play times cover only the day of the run.
    /// </summary>
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    public static void Write(TestServices services, int screenNr = 1)
    {
        // The same playlist file from the test's Data folder is used for every screen number.
        services.WriteFile($"ps/default-{screenNr}.xml", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "default-1.xml")));
        services.WriteFile($"playtimes/{screenNr}.xml", $"<PlayTimes><PlayTime PlayDate=\"{Today}\" PlayFrom=\"{Today}T00:00:00\" PlayTo=\"{Today}T23:59:59\" /></PlayTimes>");
    }

    /// <summary>
    ///     V2: 2002 every two seconds, 2003 with live tags; the air-time ratio of the player's leaf location 3.
    /// </summary>
    public static string UdcV2(double airTimeRatio = 100) => JsonSerializer.Serialize(new
    {
        SpotInstances = new object[]
        {
            new { SiId = 2002, DurationSec = 10, TargetPlaytimesPerDay = new Dictionary<string, int> { [Today] = 100 }, TargetPlaytimesSec = 2, DoohPriority = 1 },
            new { SiId = 2003, DurationSec = 10, TargetPlaytimesPerDay = new Dictionary<string, int> { [Today] = 100 }, DoohPriority = 1 }
        },
        BufferPercentage = 10,
        LocationCategoryProperties = new[] { new { LcId = 2, AirTimeRatio = 10d }, new { LcId = 3, AirTimeRatio = airTimeRatio } }
    });

    /// <summary>
    ///     V1: live-tag SIs in category groups; 2004 (other location, no placement blocks) and 2005 (other category) rank
    ///     higher when let through.
    /// </summary>
    public static string UdcV1() => JsonSerializer.Serialize(new
    {
        SpotInstances = new[]
        {
            V1Si(2003, 1, new { IsNegated = false, LocationId = 3, CategoryIds = new[] { 1 } }),
            V1Si(2004, 5, new { IsNegated = false, LocationId = 9, CategoryIds = new[] { 1 } }),
            V1Si(2005, 5, new { IsNegated = false, LocationId = 3, CategoryIds = new[] { 2 } })
        },
        BufferPercentage = 10
    });

    /// <summary>
    /// 2004 gets PsBlocks null and the others an empty array. 2003 has priority 1, while 2004 and
    /// 2005 have 5.
    /// </summary>
    private static object V1Si(int siId, int doohPriority, object categoryGroup) => new
    {
        SiId = siId,
        TargetPlaytimesPerDay = new Dictionary<string, int> { [Today] = 100 },
        CategoryGroups = new[] { categoryGroup },
        PsBlocks = siId == 2004 ? null : Array.Empty<object>(),
        ConflictTagIds = Array.Empty<int>(),
        DoohPriority = doohPriority
    };

    /// <summary>
    ///     The player's web services: UDC element, UDC file and master details.
    /// </summary>
    public static LoopbackServer WebServices(Func<string> udc) => new(LoopbackServer.PlayerPort, (_, path) =>
        path.StartsWith("/webservices/UniversalData/Elements?dataSourceKey=DoohUdcElement")
            ? (200, "{\"Result\":{\"Elements\":[{\"MediaFileBaseUrl\":\"http://127.0.0.1:29081/UniversalData\",\"MediaFileDirectory\":\"udc\",\"MediaFiles\":{\"Playbackdefinition\":\"playback.json\"}}]}}")
            : path == "/UniversalData/playback.json" ? (200, udc())
            : path == "/webservices/Player/MasterDetails" ? (200, MasterDetails)
            : (404, string.Empty));

    /// <summary>
    /// A minimal spot event with the SI id and a fixed spotID of 1.
    /// </summary>
    public static string SpotEvent(int siId) => $"{{\"data\":{{\"spot\":{{\"spotInstanceID\":{siId},\"spotID\":1}}}}}}";
}

/// <summary>
///     Keeps every log line of the program's loggers.
/// </summary>
internal sealed class LogLines : ILoggerProvider, ILogger
{
    public ConcurrentQueue<string> Lines { get; } = new();

    /// <summary>
    /// Returns itself for every category, so all loggers share one Lines queue.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level is enabled, so debug lines are captured too.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Only the formatter's text is kept. The level, event id and exception are stored only if the
    /// formatter writes them in.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue(formatter(state, exception));

    public void Dispose()
    {
    }
}

// Stand-in for the player's web services (port 29081, as the program expects) and for the central server's
// reporting and ad-serving routes, all on loopback. It lays the player's data at start (PlayerData) and keeps
// what the program sends, showing it in its log and on a GET of the same route.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var mqttPort = Environment.GetEnvironmentVariable("MQTT_PORT") ?? "1883";
PlayerData.Lay(mqttPort);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:29081");
var app = builder.Build();
var baseUrl = "http://127.0.0.1:29081";
app.Logger.LogInformation("Player data laid into {DataFolder}; MQTT port {MqttPort}.", PlayerData.DataFolder, mqttPort);

// the player's web services
app.MapGet("/webservices/UniversalData/Elements", (string dataSourceKey) => Results.Json(new
{
    Result = new
    {
        Elements = new[]
        {
            new
            {
                MediaFileBaseUrl = $"{baseUrl}/UniversalData/",
                MediaFileDirectory = PlayerData.UdcDirectory,
                MediaFiles = new { Playbackdefinition = PlayerData.UdcFileName }
            }
        }
    }
}, new System.Text.Json.JsonSerializerOptions()));

app.MapGet($"/UniversalData/{PlayerData.UdcFileName}", () => Results.File(PlayerData.UdcFilePath, "application/json"));

app.MapGet("/webservices/Player/MasterDetails", () => Results.Json(new
{
    Categories = new[] { new { Id = 1, Name = "Indoor", Screens = new[] { 1, 2 } }, new { Id = 2, Name = "Outdoor", Screens = Array.Empty<int>() } },
    Locations = new[] { new { Id = 1, Name = "Country", ParentId = 0 }, new { Id = 2, Name = "City", ParentId = 1 }, new { Id = 3, Name = "Store", ParentId = 2 } }
}));

// the central server: reporting and ad serving
var received = new ConcurrentDictionary<string, ConcurrentQueue<JsonNode?>>();
async Task<IResult> Keep(HttpRequest request)
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    app.Logger.LogInformation("Received on {Path}: {Body}", request.Path, body);
    received.GetOrAdd(request.Path.Value!, _ => new()).Enqueue(JsonNode.Parse(body));
    return Results.Ok();
}
IResult Show(HttpRequest request) => Results.Json(received.GetValueOrDefault(request.Path.Value!)?.ToArray() ?? []);

app.MapPost("/gv2/webservices/GenericReporting/{guid}", (HttpRequest request) => Keep(request));
app.MapGet("/gv2/webservices/GenericReporting/{guid}", Show);

const string adServingPath = "/gv2/webservices/AdServingApi/DOOH";
var adServingSpots = new[] { (SpotId: 701, SpotInstanceId: 3001, FileName: "ad-a.jpg"), (SpotId: 702, SpotInstanceId: 3002, FileName: "ad-b.jpg") };
var nextSpotCount = 0;
IResult NextSpot(int screenNr)
{
    var spot = adServingSpots[Interlocked.Increment(ref nextSpotCount) % adServingSpots.Length];
    app.Logger.LogInformation("Answering NextSpot for screen {ScreenNr} with SI {SpotInstanceId}.", screenNr, spot.SpotInstanceId);
    return Results.Json(new { spot.SpotId, spot.SpotInstanceId, spot.FileName, SpotDuration = 10, TrackingStartUrls = Array.Empty<string>(), TrackingCompleteUrls = Array.Empty<string>() });
}

app.MapGet($"{adServingPath}/NextSpot", (int screenNr) => NextSpot(screenNr));
app.MapPost($"{adServingPath}/NextSpot", async (HttpRequest request, int screenNr) =>
{
    app.Logger.LogInformation("NextSpot live tags: {LiveTags}", await new StreamReader(request.Body).ReadToEndAsync());
    return NextSpot(screenNr);
});
app.MapPost($"{adServingPath}/SpotStarted", (HttpRequest request) => Keep(request));
app.MapGet($"{adServingPath}/SpotStarted", Show);
app.MapPost($"{adServingPath}/SpotEnded", (HttpRequest request) => Keep(request));
app.MapGet($"{adServingPath}/SpotEnded", Show);

app.Run();

/*
 * Reads data synchronously from the local player's web service on a fixed port: UDC file info,
 * media files, and master details with locations and categories. Every GET goes through
 * IPlayerClientCache keyed by the resource string, so repeat reads of one resource use the cached
 * string. One RestClient built in the constructor serves all requests.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Utilities;
using RestSharp;

namespace DoohPlaybackService.Communication.Rest.Player;

public class PlayerClient : IPlayerClient
{
    private const int PlayerWebServerPort = 29081;

    private readonly DoohPlaybackServiceConfig config;
    private readonly IPlayerClientCache cache;
    private readonly IJsonService jsonService;
    private readonly ILogger<PlayerClient> logger;
    private readonly RestClient client;

    public PlayerClient(IOptionsMonitor<Config> config, IPlayerClientCache cache, IJsonService jsonService, ITools tools, ILogger<PlayerClient> logger)
    {
        this.config = config.CurrentValue.DoohPlaybackService;
        this.cache = cache;
        this.jsonService = jsonService;
        this.logger = logger;

        // No proxy is used when the player host is a loopback address.
        client = new RestClient(new RestClientOptions($"{this.config.PlayerProtocol}://{this.config.PlayerHost}:{PlayerWebServerPort}/")
        {
            Proxy = this.config.PlayerHost.IsLoopBackAddress() ? null : tools.GetProxy()
        });
    }

    public string GetUdcFileInfo()
        => Get($"webservices/UniversalData/Elements?dataSourceKey={Uri.EscapeDataString(config.DataSourceKey)}");

    public string GetUdcMediaFile(Uri uri) => Get(uri.ToString());

    public List<int> GetPlayerLocations()
        => GetPlayerMasterDetails().Locations.Select(x => x.Id).ToList();

    public int GetLeafPlayerLocationId()
    {
        var locations = GetPlayerMasterDetails().Locations;
        // Leaf means the first location that no other location names as parent; e.g. 1 (no parent)
        // and 2 (parent 1) give 2. First throws on an empty list or when no location qualifies.
        return locations.First(x => locations.All(y => y.ParentId != x.Id)).Id;
    }

    public List<int> GetScreenCategoryIds(int screenNr)
        => GetPlayerMasterDetails().Categories.Where(x => x.Screens.Contains(screenNr)).Select(x => x.Id).ToList();

    /// <summary>
    /// A null deserialization result falls back to an empty PlayerMasterDetails.
    /// </summary>
    private PlayerMasterDetails GetPlayerMasterDetails()
        => jsonService.Deserialize<PlayerMasterDetails>(Get("webservices/Player/MasterDetails")) ?? new PlayerMasterDetails();

    /// <summary>
    /// The cache factory blocks on the async call with CancellationToken.None, so a slow player
    /// stalls the caller.
    /// </summary>
    private string Get(string resource)
        => cache.GetOrCreate(resource, () => client.GetContentAsync(new RestRequest(resource), logger, CancellationToken.None).GetAwaiter().GetResult());
}

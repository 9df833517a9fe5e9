/*
 * Calls the ad-serving REST API to fetch the next spot for a screen, either by GET or by POST with
 * live tags, and to report spot start and end. Each call builds a fresh RestClient from the
 * ad-serving host, the shared proxy and the SSL setting. It links the caller's token with the
 * configured timeout. Config is taken once from CurrentValue in the constructor, so later option
 * changes do not reach an existing instance.
 */
using DoohPlaybackService.Communication.Rest.AdServing.Models;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Utilities;
using DoohPlaybackService.Utilities;
using Newtonsoft.Json;
using RestSharp;

namespace DoohPlaybackService.Communication.Rest.AdServing;

public class AdServingApiClient : IAdServingApiClient
{
    private readonly Config config;
    private readonly ITools tools;
    private readonly ILogger<AdServingApiClient> logger;

    public AdServingApiClient(IOptionsMonitor<Config> config, ITools tools, ILogger<AdServingApiClient> logger)
    {
        this.config = config.CurrentValue;
        this.tools = tools;
        this.logger = logger;
    }

    public async Task<GetNextSpotResponse> GetNextSpotAsync(int screenNr, CancellationToken ct = default)
    {
        using var client = CreateClient();
        // GetContentAsync is an extension that takes the logger along with the request.
        var content = await client.GetContentAsync(CreateNextSpotRequest(screenNr), logger, WithTimeout(ct));

        return ToSpot(content);
    }

    public async Task<GetNextSpotResponse> GetNextSpotWithLiveTagsAsync(int screenNr, IEnumerable<string> liveTags, CancellationToken ct = default)
    {
        using var client = CreateClient();
        // This is the same NextSpot request, with the live tags as a JSON array body;
        // response.Content goes straight to ToSpot.
        var response = await client.PostAsync(CreateNextSpotRequest(screenNr).AddJsonBody(liveTags), WithTimeout(ct));

        return ToSpot(response.Content);
    }

    public Task ReportSpotStartedAsync(ReportSpotStartedRequest spot, CancellationToken ct)
        => SendAsync("SpotStarted", spot, ct);

    public Task ReportSpotEndedAsync(ReportSpotEndedRequest spot, CancellationToken ct)
        => SendAsync("SpotEnded", spot, ct);

    /// <summary>
    /// The path becomes {AdServingApiPath}/{method}, e.g. ".../SpotStarted", and the request object
    /// is serialized as the JSON body.
    /// </summary>
    private async Task SendAsync(string method, ISpotRequest spotRequest, CancellationToken ct)
    {
        using var client = CreateClient();
        var request = new RestRequest($"{config.DoohPlaybackService.AdServingApiPath}/{method}").AddJsonBody(spotRequest);

        await client.SendContentAsync(request, logger, WithTimeout(ct));
    }

    /// <summary>
    /// GetNextSpotAsync and GetNextSpotWithLiveTagsAsync share this request, with screen number and
    /// API version added by extensions.
    /// </summary>
    private RestRequest CreateNextSpotRequest(int screenNr)
        => new RestRequest($"{config.DoohPlaybackService.AdServingApiPath}/NextSpot")
            .AddScreenNr(screenNr)
            .AddApiVersion(config.DoohPlaybackService.AdServingApiVersion);

    private RestClient CreateClient()
        => new(tools.GetApiServingServerHostUriBuilder().CreateServerClientOptions(tools.GetProxy(), config.Common.IgnoreSslErrors));

    /// <summary>
    /// The timeout comes from Dooh.SspApiTimeoutMs, not from a DoohPlaybackService setting.
    /// </summary>
    private CancellationToken WithTimeout(CancellationToken ct) => ct.CreateLinkedTokenWithTimeout(config.Dooh.SspApiTimeoutMs);

    /// <summary>
    /// Blank or whitespace content gives null, so callers must handle null despite the non-nullable
    /// return type.
    /// </summary>
    private static GetNextSpotResponse ToSpot(string content)
        => string.IsNullOrWhiteSpace(content) ? null : JsonConvert.DeserializeObject<GetNextSpotResponse>(content);
}

/*
 * Posts a ready playtimes JSON document to the reporting server's GenericReporting endpoint, with
 * the path ending in the configured reporting GUID. A new RestClient is built per call from the
 * server host on the reporting port, the proxy and the SSL setting. The caller's token is used
 * without an added timeout.
 */
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Utilities;
using RestSharp;

namespace DoohPlaybackService.Communication.Rest.Server;

public class ReportingServerClient : IReportingServerClient
{
    private readonly Config config;
    private readonly ITools tools;
    private readonly ILogger<ReportingServerClient> logger;

    public ReportingServerClient(IOptionsMonitor<Config> config, ITools tools, ILogger<ReportingServerClient> logger)
    {
        this.config = config.CurrentValue;
        this.tools = tools;
        this.logger = logger;
    }

    public async Task SendPlaytimesReportAsync(string document, CancellationToken ct)
    {
        using var client = new RestClient(tools.GetServerHostUriBuilder(config.DoohPlaybackService.ReportingServerPort)
            .CreateServerClientOptions(tools.GetProxy(), config.Common.IgnoreSslErrors));

        // The document string is sent unchanged as a JSON body.
        var request = new RestRequest($"gv2/webservices/GenericReporting/{config.DoohPlaybackService.ServerReportingGuid}")
            .AddStringBody(document, DataFormat.Json);

        await client.SendContentAsync(request, logger, ct);
    }
}

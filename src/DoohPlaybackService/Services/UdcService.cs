/*
 * Loads UDC data and answers air-time ratio and target-playtime queries from it. Each query calls
 * GetUdcData, which resolves the file location through the player client unless a test file path
 * is configured. It then reads the JSON from the test file, the local data directory or the player
 * webservice. It picks the V1 or V2 mapping by whether the root has LocationCategoryProperties.
 * Nothing is cached, so every query repeats the whole load.
 */
using System.Linq;
using System.Text.Json;
using DoohPlaybackService.DTOs.Udc.Abstractions;
using DoohPlaybackService.DTOs.Udc.Mappings;
using V1 = DoohPlaybackService.DTOs.Udc.V1;
using V2 = DoohPlaybackService.DTOs.Udc.V2;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace DoohPlaybackService.Services;

public class UdcService : IUdcService
{
    private readonly Config                                 config;
    private readonly ILogger<UdcService>                    logger;
    private readonly IPlayerClient playerClient;

    public UdcService(IOptionsMonitor<Config> config, IPlayerClient playerClient, ILogger<UdcService> logger)
    {
        this.playerClient = playerClient;
        this.config       = config.CurrentValue;
        this.logger       = logger;
    }

    /// <summary>
    /// Yields 100 when no UDC data could be loaded.
    /// </summary>
    public double GetAirTimeRatioPercentage()
        => GetUdcData()?.AirTimeRatio
           ?? 100d;

    /// <summary>
    /// Any exception in resolving, reading or parsing is logged only at debug level and leaves
    /// udcData null. The warning below then appears for both failures and absent data.
    /// </summary>
    public UdcData GetUdcData()
    {
        UdcData udcData = null;
        try
        {
            var udcFileInfo = GetUdcMediaFileUri();
            var jsonString  = GetUdcMediaFile(udcFileInfo);
            // The location id is needed only by the V2 mapping, but it is fetched for both
            // versions; if it fails, the load fails.
            var locationId  = playerClient.GetLeafPlayerLocationId();

            udcData = AbstractUdcData(jsonString, locationId);
        }
        catch (System.Exception ex)
        {
            logger.LogDebug(ex, "Error loading UDC data: {Message}", ex.Message);
        }

        if (udcData is null)
        {
            logger.LogWarning(
                "UDC data is not available. Assign DOOH playback importer as data source in CMS and ensure UDC data is imported. If the error is not resolved, consider activating DEBUG logging to view the exception."
            );
        }

        return udcData;
    }

    /// <summary>
    /// Takes the first spot instance whose SiId matches. It yields null when the data, the instance
    /// list or a match is missing.
    /// </summary>
    public int? GetTargetPlaytimesPerDay(int spotInstanceId)
        => GetUdcData()?.SpotInstances?.FirstOrDefault(x => x.SiId == spotInstanceId)?.TargetPlaytimesPerDay
                      .GetPlaytimesForToday();

    private static UdcData FromV1(string json)
    {
        var parsedObject = JsonSerializer.Deserialize<V1.UdcData>(json);
        if (parsedObject == null)
        {
            throw new System.Exception("Unable to parse UDC data to type <UdcData>: " + json);
        }

        return parsedObject.Abstract();
    }

    private static UdcData FromV2(string json, int playerLocationId)
    {
        var parsedObject = JsonSerializer.Deserialize<V2.UdcData>(json);
        if (parsedObject == null)
        {
            throw new System.Exception("Unable to parse UDC data to type <UdcData>: " + json);
        }

        return parsedObject.Abstract(playerLocationId);
    }

    private UdcData AbstractUdcData(string jsonString, int playerLocationId)
    {
        // JObject.Parse throws on malformed JSON or a non-object root; GetUdcData catches that.
        var parsedRootObj = JObject.Parse(jsonString);

        // Version differentiation based on the structure of propertites.
        // Version 1.x does not have the root-level property "LocationCategoryProperties".
        // Version 2.x has the property "LocationCategoryProperties", containing data for multiple locations.
        return parsedRootObj.ContainsKey("LocationCategoryProperties")
            ? FromV2(jsonString, playerLocationId)
            : FromV1(jsonString);
    }

    private Communication.Rest.Player.Models.UdcFileInfo GetUdcMediaFileUri()
    {
        // Returns null for the test file; GetUdcMediaFile checks the test path first, so the null
        // info is never dereferenced.
        if (!string.IsNullOrEmpty(config.Mock.TestUdcFilePath))
        {
            // If test file is provided we won't request it from player webservice.
            return null;
        }

        string serializedObject = null;
        try
        {
            serializedObject = playerClient.GetUdcFileInfo();

            var parsedObject = JsonSerializer.Deserialize<Communication.Rest.Player.Models.UdcFileInfo.ResponseData>(serializedObject);

            if (parsedObject == null)
            {
                throw new System.Exception("Unable to parse UDC data to type <ResponseData>: " + serializedObject);
            }

            if (parsedObject.Result.Elements.Count == 0)
            {
                throw new System.Exception("UDC data does not have any element. Data: " + serializedObject);
            }

            // Only the first element is used; any further ones are ignored.
            var element = parsedObject.Result.Elements.First();

            var uri = new System.Uri(element.MediaFileBaseUri, element.MediaFiles.PlaybackDefinition);
            logger.LogDebug("Got udc media file uri <{MediaFileUri}>.", uri);

            // On Windows we need to change path separator from forward slash to backward slash.
            if (!config.DoohPlaybackService.IsLinux)
            {
                // Mutates the parsed element before the path is built, so the Windows path uses
                // backslashes throughout.
                element.MediaFileDirectory = element.MediaFileDirectory.Replace("/", "\\");
            }

            // Example: DataDir /data, directory a/b, file pd.json gives
            // /data/media/udc/a/b/pd.json.
            var localUdcFilePath =
                System.IO.Path.Combine(
                    config.DoohPlaybackService.DataDir.ToString(),
                    "media",
                    "udc",
                    element.MediaFileDirectory
                );
            localUdcFilePath = System.IO.Path.Combine(localUdcFilePath, element.MediaFiles.PlaybackDefinition);
            logger.LogDebug("Got local udc media file path <{LocalUdcFilePath}>.", localUdcFilePath);

            return new Communication.Rest.Player.Models.UdcFileInfo {Uri = uri, LocalFilePath = localUdcFilePath};
        }
        catch (System.Exception ex)
        {
            // serializedObject is still null if GetUdcFileInfo itself threw. A "View not found"
            // body is wrapped in its own exception; otherwise the error is logged and rethrown
            // unchanged.
            if (serializedObject?.Contains("View not found") ?? false)
            {
                // The response doesn't look like the JSON returned by the player webservice,
                // so no UDC data file is available.
                throw new System.Exception("No UDC data file available.", ex);
            }

            logger.LogError(ex, "Failed to parse udc media file uri out of player webservice response.");
            throw;
        }
    }

    private string GetUdcMediaFile(Communication.Rest.Player.Models.UdcFileInfo udcFileInfo)
    {
        // The test file wins over UseLocalUdcFile and the webservice.
        if (!string.IsNullOrEmpty(config.Mock.TestUdcFilePath))
        {
            logger.LogWarning("Attention: Using test udc file.");
            return System.IO.File.ReadAllText(config.Mock.TestUdcFilePath);
        }

        if (config.DoohPlaybackService.UseLocalUdcFile)
        {
            // During development it's nice to be able to just read the file on the local drive.
            logger.LogDebug("Read local json file from <{LocalFilePath}>.", udcFileInfo.LocalFilePath);
            return System.IO.File.ReadAllText(udcFileInfo.LocalFilePath);
        }

        logger.LogDebug("Read json file from <{Uri}>.", udcFileInfo.Uri);
        var udcString = playerClient.GetUdcMediaFile(udcFileInfo.Uri);

        logger.LogDebug("Got udc media file.");
        return udcString;
    }
}

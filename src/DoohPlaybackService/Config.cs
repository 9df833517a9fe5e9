using System.Diagnostics;
using Peltara.Extensions.Configuration.PlayerConfigDb;

namespace DoohPlaybackService;

/// <summary>
///     Contains any specific config relevant for this service's operation.
/// </summary>
public class Config
{
    /// <summary>
    ///     Contains common config relevant for all GF addons.
    /// </summary>
    public CommonConfig Common { get; set; } = new();

    /// <summary>
    ///     Contains server related config.
    /// </summary>
    public ServerConfig Server { get; set; } = new();

    /// <summary>
    ///     Contains player related config.
    /// </summary>
    public PlayerConfig Player { get; set; } = new();

    /// <summary>
    ///     Contains DOOH related config.
    /// </summary>
    public DoohConfig Dooh { get; set; } = new();

    /// <summary>
    ///     Contains any config relevant for mock testing in local dev environments.
    /// </summary>
    public MockConfig Mock { get; set; } = new();

    /// <summary>
    ///     Contains any specific config relevant for this service.
    /// </summary>
    public DoohPlaybackServiceConfig DoohPlaybackService { get; set; } = new();
}

/// <summary>
///     Contains common config relevant for all GF addons (subscribing to a MQTT Broker).
/// </summary>
public class CommonConfig
    : CommonBaseConfig
{
    /// <summary>
    ///     Host of the MQTT Broker the addon connects to.
    /// </summary>
    public string MqttHost { get; set; }

    /// <summary>
    ///     Port of the MQTT Broker the addon connects to.
    /// </summary>
    public int MqttPort { get; set; }
}

/// <summary>
///     Contains server related config relevant for this service's operation.
/// </summary>
public class ServerConfig
{
    /// <summary>
    ///     Port to be used to communicate with the Server.
    ///     (external - can be changed for IIS site bindings)
    /// </summary>
    public int PublicPort { get; set; }

    /// <summary>
    ///     Port to be used to communicate with the Server.
    ///     (internal - cannot be changed for IIS site bindings)
    /// </summary>
    public int LocalPort { get; set; }
}

/// <summary>
///     Contains player related config relevant for this service's operation.
/// </summary>
public class PlayerConfig
{
    /// <summary>
    ///     The player sync group (used to availableScreens when publishing planned spot)
    /// </summary>
    public int SyncGroup { get; set; }

    /// <summary>
    ///     The player sync algorithm master (SYNC_MASTER_SCREEN or SYNC_MASTER_SPLIT)
    /// </summary>
    public string SyncMasterAlgorithm { get; set; }

    /// <summary>
    ///     The player sync algorithm master screenNr (used to availableScreens when publishing planned spot)
    /// </summary>
    public int SyncMasterScreen { get; set; }

    /// <summary>
    ///     The player sync algorithm master splitNr (used to availableScreens when publishing planned spot)
    /// </summary>
    public int SyncMasterSplit { get; set; }
}

/// <summary>
///     Contains DOOH specific config relevant for this service's operation.
/// </summary>
public class DoohConfig
{
    /// <summary>
    ///     The cool down time that's take into account when calculating DOOH spot weights.
    ///     The higher the period, the more often a spot can be played again within that particular period of time.
    /// </summary>
    public int CoolDownBasePeriodSeconds { get; set; } = 60;

    /// <summary>
    ///     The minimum percentage used to determine any arbitrary spot's playtime requirement.
    /// </summary>
    /// <remarks>
    ///     Used to determine number how frequent a spot should be played on an arbitrary day within the current DOOH block,
    ///     between 2 bounds.
    ///     <para>(CoolDownPercentageMin% * (non-abstract spot instance duration)) * (expected daily playouts)</para>
    /// </remarks>
    public int CoolDownPercentageMin { get; set; } = 30;

    /// <summary>
    ///     The maximum percentage used to determine any arbitrary spot's playtime requirement.
    /// </summary>
    /// <remarks>
    ///     Used to determine number how frequent a spot should be played on an arbitrary day within the current DOOH block,
    ///     between 2 bounds.
    ///     <para>(CoolDownPercentageMax% * (non-abstract spot instance duration)) * (expected daily playouts)</para>
    /// </remarks>
    public int CoolDownPercentageMax { get; set; } = 300;

    /// <summary>
    ///     The time the DOOH service to wait until it triggers a SendPlaytimesRequest to the External Ad Decisioning API (Report Impressions).
    ///     If 0 then the service sends playtimes immediately after it has successfully published planned spots to the player (default behavior).
    ///     Then each spotId is in the batch of maximum [SendDoohReportImpressionsBatchSize] plaintimes.
    ///     If this value is non-zero, the plaintimes are collected up until this very interval time has elapsed.
    ///     Then the service performs multiple SendPlaytimesRequests to report impressions.
    ///     In this case each SendPlaytimesRequest contains the spotIds of maximum [SendDoohReportImpressionsBatchSize] plaintimes.
    /// </summary>
    public int SendDoohPlaytimesReportIntervalSeconds { get; set; } = 900;

    /// <summary>
    ///     The maximum number of playtimes (spotIds) to include in a single SendPlaytimesRequest.
    /// </summary>
    public int SendDoohPlaytimesReportBatchSize { get; set; } = 100;

    /// <summary>
    ///     The number of days (rolling window) to keep in the DB of playtimes of spot.
    ///     All completed spots with timestamp older than the days period are being deleted
    /// </summary>
    public int DeleteDoohPlaytimesFromDbAfterDays { get; set; } = 3;

    /// <summary>
    /// Log Level. One of these values or just a spot instance id: Debug, verbose, info, notice, warn, error
    /// </summary>
    public string LogLevel { get; set; } = "NOTICE";

    /// <summary>
    /// Enable/Disable the SSP feature. If false no DOOH SSP spots are being publised at all to the player.
    /// But Live Tags are still being published for statikstik.
    /// </summary>
    public bool EnableSsp { get; set; } = false;

    /// <summary>
    /// The maximum time to wait for an SSP DOOH spot to be returned by the AdServing API.
    /// </summary>
    public int SspApiTimeoutMs { get; set; } = 3000;

    /// <summary>
    /// The time before the live tag snapshot used to calculate a predicted DOOH time in order to get an updated planned SSP DOOH spot.
    /// </summary>
    public int SspLookBehindSeconds { get; set; } = 600;

    /// <summary>
    /// Boolean indicating whether DOOH spaces should be filled maximally or if sov spots should be placed first. Defaults to false so DOOH spaces are kept minimal. 
    /// </summary>
    public bool FillUpDoohSpots { get; set; } = false;

    /// <summary>
    /// The mqtt topics to subscribe and request for live tag,
    /// where source key:value (e.g. ADV_SEGMENT:[machine-learning, megagames, ...]
    /// are published by the API.
    /// </summary>
    public string SspLiveTagKey { get; set; } = "ADV_SEGMENTS";

    /// <summary>
    /// Boolean indicating whether spot sequences may be directly repeated. Defaults to false so a DOOH space's spot list is kept minimal as spots may be duplicated for filling.
    /// </summary>
    public bool AllowContinuousPlaybackOfSameSpot { get; set; } = false;

    /// <summary>
    /// Indicating origin of completed spot. If true, the spot completion is based on impression, if false will be computed locally (provide for backward compatibility)
    /// </summary>
    public bool UseImpressionsForPlayout { get; set; } = true;
}

/// <summary>
///     Contains mock related config relevant for (mock) tests in a local dev environment
///     (Mocks player webservices, mocks external uris, etc).
/// </summary>
public class MockConfig
{
    /// <summary>
    /// Hidden from the debugger so the value shows only once, through DateTimeNow.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private DateTime? _dateTimeNow = null;

    /// <summary>
    ///     (Overrides <code>DateTime.Now</code> everywhere)
    /// </summary>
    public DateTime? DateTimeNow
    {
        // A plain pass-through with no validation or conversion, so the value and its DateTimeKind
        // are kept exactly as set.
        get => _dateTimeNow;
        set => _dateTimeNow = value;
    }

    public string TestUdcFilePath { get; set; } = string.Empty;

    public bool MockAdServingApi { get; set; } = false;
    public int AdServingApiTestMockDelayMs { get; set; } = 0;

    /// <summary>
    /// JSON shaped like AdServingSpot. The keys match its property names, and both tracking lists
    /// are string arrays. Keep that shape when changing the value.
    /// </summary>
    public string AdServingApiMockSpotA { get; set; } =
        "{\"SpotId\":7492,\"SpotInstanceId\":6012,\"FileName\":\"_7803_v.1_BKH.jpg\",\"SpotDuration\":10,\"TrackingStartUrls\":[\"https://spotstarted.example\"],\"TrackingCompleteUrls\":[\"https://spotended.example\"]}";

    /// <summary>
    /// Same shape as AdServingSpotA, with a different SpotId, SpotInstanceId and file, so the two
    /// mock spots can be told apart.
    /// </summary>
    public string AdServingApiMockSpotB { get; set; } =
        "{\"SpotId\":7952,\"SpotInstanceId\":6013,\"FileName\":\"_8263_v.1_city.png\",\"SpotDuration\":10,\"TrackingStartUrls\":[\"https://spotstarted.example\"],\"TrackingCompleteUrls\":[\"https://spotended.example\"]}";
}

/// <summary>
///     Contains specific DOOH Playback Service config relevant for this service's operation.
/// </summary>
public class DoohPlaybackServiceConfig
{
    /// <summary>
    ///     The directory path of the player's root directory.
    /// </summary>
    public static string RootDir { get; } = RootPath();

    /// <summary>
    ///     The directory path of the player's data directory.
    /// </summary>
    public static DirectoryInfo DataDirStatic { get; set; } = new(Path.Combine(RootDir, "data"));

    /// <summary>
    ///     The directory path of DOOH Playback Service's log directory.
    /// </summary>
    public static DirectoryInfo LogDirStatic => new(
        Path.Combine(DataDirStatic.ToString(),
            Path.Combine("logs", AddonNameStatic)));

    /// <summary>
    ///     Name of the gfTool.
    /// </summary>
    public static string GfToolNameStatic { get; set; } = "gfPlayer";

    /// <summary>
    ///     Name of the Addon.
    /// </summary>
    public static string AddonNameStatic { get; set; } = "DoohPlaybackService";

    /// <summary>
    ///     Directory path where DOOH playtimes db file is stored.
    /// </summary>
    public static string AddonWorkspaceDirStatic { get; set; } = Path.Combine(
        DataDirStatic.ToString(), "addons", GfToolNameStatic,
        AddonNameStatic
    );

    /// <summary>
    ///     Directory path where DOOH Playback Service's config file is stored.
    /// </summary>
    public static string ConfigDirStatic { get; set; } = Path.Combine(
        RootDir, "addonConfigs", GfToolNameStatic, AddonNameStatic
    );

    /// <summary>
    ///     The name of DOOH Playback Service's config file.
    /// </summary>
    public static string ConfigFileNameStatic { get; set; } = "config.ini";

    /// <summary>
    ///     The path of DOOH Playback Service's config file.
    /// </summary>
    public static string ConfigFilePathStatic { get; set; } = Path.Combine(ConfigDirStatic, ConfigFileNameStatic);

    /// <summary>
    /// The name of the playtimes (sqlitedb) database file.
    /// </summary>
    public static string DatabaseFileNameStatic { get; set; } = "DoohPlaytimes.db";

    /// <summary>
    ///   Path to the playtimes (sqlitedb) database file.
    /// </summary>
    public static string DatabaseFilePath { get; set; } =
        Path.Combine(AddonWorkspaceDirStatic, DatabaseFileNameStatic);

    /// <summary>
    ///     Name of the Addon
    /// </summary>
    public string AddonName { get; set; } = AddonNameStatic;

    /// <summary>
    ///     Name of the gfTool.
    /// </summary>
    public string GfToolName { get; set; } = GfToolNameStatic;

    /// <summary>
    ///     Logs every MQTT message received by the DOOH Playback Service at "Debug" level.
    /// </summary>
    public bool LogMqttMessagesAtDebugLevel { get; set; } = false;

    /// <summary>
    ///     Logs every GENERIC MQTT message received by the DOOH Playback Service at "Debug" level.
    /// </summary>
    public bool LogGenericMqttMessagesAtDebugLevel { get; set; } = false;

    /// <summary>
    ///     Logs every MQTT internal messages received by the DOOH Playback Service at "Debug" level.
    /// </summary>
    public bool LogMqttNet { get; set; } = false;

    /// <summary>
    ///     Logs every SSP properties updated to the player (e.g. algorithmMasterSpot)
    /// </summary>
    public bool LogAddedSiProperties { get; set; } = false;

    /// <summary>
    /// The connection string containing the path to the playtimes (sqlitedb) database file.
    /// </summary>
    public string ConnectionString { get; set; } =
        $"Data Source ={DatabaseFilePath}";

    /// <summary>
    ///     Player's server protocol.
    /// </summary>
    public string PlayerProtocol { get; set; } = "http";

    /// <summary>
    ///     Player's server host.
    /// </summary>
    public string PlayerHost { get; set; } = "localhost";

    /// <summary>
    ///     Id used for Mqtt client sessions. If not provided a random guid will be generated per instance.
    /// </summary>
    public string MqttClientId { get; set; } = null;

    /// <summary>
    ///     Duration in seconds to reconnect to a MQTT broker.
    /// </summary>
    public int MqttReconnectionIntervalSec { get; set; } = 5;

    /// <summary>
    ///     Number of attempts to publish a Mqtt message.
    /// </summary>
    public int MqttPublishAttempts { get; set; } = 2;

    /// <summary>
    ///     Peltara.Mqtt version.
    /// </summary>
    public string GfMqttVersion { get; set; } = "1.0";

    /// <summary>
    ///     DatSource key of player sensor (UDC) for DOOH.
    /// </summary>
    public string DataSourceKey { get; set; } = "DoohUdcElement";

    /// <summary>
    ///     Attribute of UDC air room that indicates if a block is for DOOH.
    /// </summary>
    public string DoohBlockAttributeName { get; set; } = "playlistLogic";

    /// <summary>
    ///     Indicator that a block is for DOOH.
    /// </summary>
    public string DoohBlockAttributeValue { get; set; } = "DOOH";

    /// <summary>
    ///     DOOH buffer of one block as extra arbitrary time before any spot's timestamp indicating the closing of its block.
    /// </summary>
    /// <remarks>
    ///     Could be at any other played spot (i.e. FSOV, DOOH fallback) or could even be where the block has ended prior
    ///     to the spot's calculated playtime.
    ///     Returns -1 when used by the consuming class.
    /// </remarks>
    public int DoohBufferPercentage { get; set; } = -1;

    /// <summary>
    ///     DOOH fallback buffer within a block before any spot's timestamp indicating the closing of its block.
    /// </summary>
    /// <remarks>
    ///     Used to increase the expected remaining duration after the spot, any arbitrary spot should have.
    ///     Applicable only if buffering is determined to be bigger than this fallback buffer.
    /// </remarks>
    public int DoohFallbackBufferPercentage { get; set; } = 10;

    /// <summary>
    ///     A factor between 0f and 1f that determines a random number of any firstly arbitrary spot duration remaining,
    ///     used to limit any spot to be played firstly at the beginning of all blocks.
    /// </summary>
    public double RandomizedStartingFactor { get; set; } = 0.7;

    /// <summary>
    ///     The fallback spot duration in seconds used by DOOH Playback Service to hint a duration for unknown played spots
    ///     to create a pseudo DOOH block.
    /// </summary>
    public int FallbackSovSpotLengthSeconds { get; set; } = 30;

    /// <summary>
    ///     The seconds interval the DOOH service triggers a checkup for
    ///     mqtt topic update.
    /// </summary>
    public int MqttTopicsUpdateSec { get; set; } = 30;

    /// <summary>
    ///  The mqtt topics to subscribe and request for live tags where URL
    /// is the mqtt topic and screenNr and splitNr needs to be a placeholder
    /// </summary>
    public string MqttTopicSpotStart { get; set; } =
        "gf/player/event/screen/{screenNr}/split/{splitNr}/spotStart";

    /// <summary>
    ///  The mqtt topics to subscribe and request for live tags where URL
    /// is the mqtt topic and screenNr and splitNr needs to be a placeholder
    /// </summary>
    public string MqttTopicCurrentSpot { get; set; } =
        "gf/player/state/screen/{screenNr}/split/{splitNr}/currentSpot";

    /// <summary>
    ///  The mqtt topics to subscribe and request for live tags where URL
    /// is the mqtt topic and screenNr and splitNr needs to be a placeholder
    /// </summary>
    public string MqttTopicSpotWillEndSoon { get; set; } =
        "gf/player/event/screen/{screenNr}/split/{splitNr}/spotWillEndSoon";

    /// <summary>
    ///  The mqtt topics to subscribe and request for live tags where URL
    /// is the mqtt topic and screenNr and splitNr needs to be a placeholder
    /// </summary>
    public string MqttTopicSpotEnd { get; set; } =
        "gf/player/event/screen/{screenNr}/split/{splitNr}/spotEnd";

    /// <summary>
    ///  The mqtt topics to subscribe and request current DOOH spot to be played
    /// </summary>
    public string MqttTopicSpotToBePlayed { get; set; } =
        "gf/player/state/screen/{screenNr}/split/{splitNr}/spotToBePlayed";

    /// <summary>
    ///  The mqtt topics to subscribe and request for planned spot for player's screenNr/splitNr.
    /// </summary>
    public string MqttTopicPlannedSpots { get; set; } =
        "gf/player/state/screen/{screenNr}/split/{splitNr}/plannedSpots";

    /// <summary>
    ///  The mqtt topics to publish and update planned spots for player's screenNr/splitNr.
    /// </summary>
    public string MqttTopicPublishPlannedSpots { get; set; } =
        "gf/player/command/screen/{screenNr}/split/{splitNr}/plannedSpots";

    /// <summary>
    /// The mqtt topics to subscribe to to get a response for planned spots published to player for a screen/split.
    /// </summary>
    public string MqttTopicPlannedSpotsResponse { get; set; } =
        "gf/player/response/screen/{screenNr}/split/{splitNr}/plannedSpots";

    /// <summary>
    /// The mqtt topics to subscribe to to get the live tags.
    /// </summary>
    public string MqttTopicLiveTags { get; set; } = "gf/player/state/global/liveTags";

    /// <summary>
    /// The mqtt topics to subscribe to to get the live tag snapshots.
    /// </summary>
    public string MqttTopicLiveTagSnapshots { get; set; } = "gf/torrivia/liveTagSnapshots";

    /// <summary>
    /// The mqtt topics to post an actual planned spot for a DOOH live tag event (not updating the player,
    /// but just indicating that there occurred a live tag event, to be played spot and response of player.
    /// </summary>
    public string MqttTopicPlannedLiveTagDoohSpot { get; set; } = "gf/torrivia/plannedLiveTagDoohSpot";

    /// <summary>
    ///     Unique identifier of the server to report spot playtimes to the External Ad Decisioning API.
    /// </summary>
    public Guid ServerReportingGuid { get; set; } = new("00000000-0000-0000-0000-000000000000");

    /// <summary>
    ///     Port to be used to communicate with the External Ad Decisioning API.
    /// </summary>
    public int ReportingServerPort { get; set; } = 0;

    /// <summary>
    ///     Identifier to be passed on to the External Ad Decisioning API.
    /// </summary>
    public string ReportingId { get; set; } = AddonNameStatic;

    /// <summary>
    ///     Host to be used to communicate with the Ad Serving Server.
    /// </summary>
    public string AdServingServerHost { get; set; }

    /// <summary>
    ///     Port to be used to communicate with the Ad Serving Server.
    /// </summary>
    public int AdServingServerPort { get; set; } = 0;

    /// <summary>
    ///     Ad Serving API's endpoint path.
    /// </summary>
    public string AdServingApiPath { get; set; } = "gv2/webservices/AdServingApi/DOOH";

    /// <summary>
    ///     Ad Serving API's endpoint path version.
    /// </summary>
    public string AdServingApiVersion { get; set; } = "1.1";

    /// <summary>
    /// Indicates whether or not to clenup the in memory list of old live tags (will leave a list of the most recent one)
    /// </summary>
    public int CleanupOldLiveTagsSnapshotsOlderThanSec { get; set; } = 900;


    /// <summary>
    /// Indicates the time to be throttled in case another mqtt message for a liveTag was received during an active throttling interval.
    /// </summary>
    public int LiveTagsThrottlingMs { get; set; } = 200;

    /// <summary>
    /// Indicates whether or not to use the local copy of the UDC file.
    /// </summary>
    public bool UseLocalUdcFile { get; set; } = true;

    /// <summary>
    /// How long the player's UDC is being cached temporarily in seconds.
    /// </summary>
    public int PlayerWebServicesCacheSeconds { get; set; } = 60;

    /// <summary>
    /// Instance defaults copy the static paths each time a config object is built. A static changed
    /// before construction is picked up; one changed after is not. AddonWorkspaceDirStatic,
    /// DatabaseFilePath and HolidaysFilePath are fixed when the type initializes, so setting
    /// DataDirStatic later leaves them on the old root. LogDirStatic is recomputed on every access.
    /// </summary>
    public string ConfigDir { get; set; } = ConfigDirStatic;

    /// <summary>
    ///     The directory path of the player's data directory.
    /// </summary>
    public DirectoryInfo DataDir { get; set; } = DataDirStatic;

    /// <summary>
    ///     Directory path where DOOH playtimes db file is stored.
    /// </summary>
    public string AddonWorkspaceDir { get; set; } = AddonWorkspaceDirStatic;

    /// <summary>
    ///     The directory path of DOOH Playback Service's log directory.
    /// </summary>
    public DirectoryInfo LogDir { get; set; } = LogDirStatic;

    /// <summary>
    ///     JSON file containing DOOH Playback Services's holidays definition.
    /// </summary>
    public string HolidaysFilePath { get; set; } = Path.Combine(DataDirStatic.ToString(), "playtimes", "holidays.json");

    /// <summary>
    ///     Indicator of the host is running on Linux operating system.
    /// </summary>
    public bool IsLinux { get; set; } = IsLinuxStatic();

    /// <summary>
    /// Counts every platform reported as PlatformID.Unix as Linux. RootPath and IsLinux both depend
    /// on this. It runs during static initialization, so it must not touch any other static member
    /// of this class.
    /// </summary>
    private static bool IsLinuxStatic()
    {
        var os = Environment.OSVersion;
        var platform = os.Platform;
        return platform == PlatformID.Unix;
    }

    /// <summary>
    /// Called from the RootDir initializer, which must stay the first static initializer. Data,
    /// log, workspace, config, database and holidays paths are all combined from RootDir in
    /// declaration order. Moving a dependent static above the one it uses makes Path.Combine see
    /// null and the type initializer throw.
    /// </summary>
    private static string RootPath()
    {
        // Gives the fixed root for the player, picked only by platform. Example: on a Unix
        // platform DatabaseFilePath resolves under the "data/addons/gfPlayer/DoohPlaybackService"
        // path of this root.
        return IsLinuxStatic() ? "/opt/peltara" : @"C:\GVClient";
    }
}

// Stand-in for the player's data files: lays the settings database, playlist, operation times, holidays and
// UDC file that the player would hold into its data folder (GF_DATA_ROOT, else /opt/peltara/data).
using System.Text.Json;
using Microsoft.Data.Sqlite;

public static class PlayerData
{
    public const string UdcDirectory = "DoohUdcElement";
    public const string UdcFileName = "playback.json";

    public static string DataFolder
        => Environment.GetEnvironmentVariable("GF_DATA_ROOT") is { Length: > 0 } root ? root : "/opt/peltara/data";

    public static string UdcFilePath => Path.Combine(DataFolder, "media", "udc", UdcDirectory, UdcFileName);

    public static void Lay(string mqttPort)
    {
        var days = Enumerable.Range(0, 7).Select(d => DateTime.Today.AddDays(d).ToString("yyyy-MM-dd")).ToList();

        WriteConfigDb(new()
        {
            ["MqttHost"] = "127.0.0.1",
            ["MqttPort"] = mqttPort,
            ["Server"] = "127.0.0.1",
            ["BoxId"] = "stand-in-box"
        });

        Write(Path.Combine("ps", "default-1.xml"), Playlist);
        Write(Path.Combine("playtimes", "1.xml"),
            "<PlayTimes>" + string.Concat(days.Select(d => $"<PlayTime PlayDate=\"{d}\" PlayFrom=\"{d}T00:00:00\" PlayTo=\"{d}T23:59:59\" />")) + "</PlayTimes>");
        Write(Path.Combine("playtimes", "holidays.json"), JsonSerializer.Serialize(new[] { $"{DateTime.Today.Year}-12-25", $"{DateTime.Today.Year}-12-26" }));

        Dictionary<string, int> PerDay(int count) => days.ToDictionary(d => d, _ => count);
        Write(Path.Combine("media", "udc", UdcDirectory, UdcFileName), JsonSerializer.Serialize(new
        {
            SpotInstances = new object[]
            {
                new { SiId = 2001, DurationSec = 10, TargetPlaytimesPerDay = PerDay(20000), TargetPlaytimesSec = 0, ConflictTagIds = Array.Empty<int>(), DoohPriority = 1 },
                new { SiId = 2002, DurationSec = 10, TargetPlaytimesPerDay = PerDay(100), TargetPlaytimesSec = 20, ConflictTagIds = Array.Empty<int>(), DoohPriority = 1 },
                new { SiId = 2003, DurationSec = 10, TargetPlaytimesPerDay = PerDay(500), TargetPlaytimesSec = 0, ConflictTagIds = Array.Empty<int>(), DoohPriority = 1 }
            },
            BufferPercentage = 10,
            LocationCategoryProperties = new[] { new { LcId = 3, Deactivated = false, AirTimeRatio = 100d } }
        }));
    }

    private static void WriteConfigDb(Dictionary<string, string> commonSettings)
    {
        Directory.CreateDirectory(Path.Combine(DataFolder, "db"));
        using var connection = new SqliteConnection($"Data Source={Path.Combine(DataFolder, "db", "config.db")}");
        connection.Open();
        var create = connection.CreateCommand();
        create.CommandText = "CREATE TABLE IF NOT EXISTS settings (key TEXT not null, value TEXT, defaultvalue TEXT, minvalue TEXT, maxvalue TEXT, label TEXT, synced INTEGER, lastmodifieddate TEXT, type INTEGER default 0, editmode INTEGER default 0, accessmode INTEGER default 0, description TEXT, possiblevalues TEXT, source TEXT,sectionKey TEXT, sectionName TEXT, moduleKey TEXT not null, moduleName TEXT, moduleDescription TEXT, PRIMARY KEY(key, moduleKey))";
        create.ExecuteNonQuery();

        foreach (var (key, value) in commonSettings)
        {
            var insert = connection.CreateCommand();
            insert.CommandText = "INSERT OR REPLACE INTO settings (key, value, moduleKey) VALUES ($key, $value, 'Common')";
            insert.Parameters.AddWithValue("$key", key);
            insert.Parameters.AddWithValue("$value", value);
            insert.ExecuteNonQuery();
        }
    }

    private static void Write(string relativePath, string content)
    {
        var path = Path.Combine(DataFolder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private static string Si(int siId, int spotId, string name, string content = "")
        => $"<SI spotInstanceID=\"{siId}\" spotID=\"{spotId}\" spotName=\"{name}\" duration=\"10\" data1=\"\" isPreloadable=\"true\" mute=\"false\" param=\"\" spotTypeData1=\"\" typNr=\"1\" " +
           "validFromDate=\"\" validToDate=\"\" validFromTime=\"00:00\" validToTime=\"23:59\" validFromDateTime=\"\" validToDateTime=\"\" validWeekdays=\"127\">" +
           $"{name}.jpg{content}</SI>";

    private static string Block(int id, string logic, string sis)
        => $"<Block id=\"{id}\" priority=\"1\" playlistLogic=\"{logic}\" allowSpotInjection=\"true\">" +
           $"<Items validFromDate=\"\" validToDate=\"\" validFromTime=\"\" validToTime=\"\">{sis}</Items></Block>";

    // screen 1: split 1 plays PS 10 with a loop block, a DOOH block (simple, guaranteed frequency and live tag SIs)
    // and the block of the ad-serving spots (the stand-in's and those of the program's mock)
    private static string Playlist
        => "<Playlist><SplitScreen nr=\"1\" psID=\"10\" /><PS id=\"10\">" +
           Block(1, "LOOP", Si(1001, 501, "loop-a") + Si(1002, 502, "loop-b")) +
           Block(2, "DOOH", Si(2001, 601, "dooh-simple") + Si(2002, 602, "dooh-frequency") +
                            Si(2003, 603, "dooh-live-tags", "<LiveTags><Tag key=\"ADV_SEGMENTS\"><Value>sports</Value></Tag></LiveTags>")) +
           Block(3, "SSP", Si(3001, 701, "ad-a") + Si(3002, 702, "ad-b") +
                           Si(6012, 7492, "_7803_v.1_BKH") + Si(6013, 7952, "_8263_v.1_city")) +
           "</PS></Playlist>";
}

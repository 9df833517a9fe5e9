/*
 * Builds a service provider for a test from the program's own registrations, on a new temporary
 * folder that is deleted on dispose. Tests pass settings that override the defaults here, resolve
 * services through Provider or Get, wait on background work with Until and put files under the
 * folder with WriteFile.
 */
using DoohPlaybackService.Extensions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DoohPlaybackService.Tests;

/// <summary>
///     The program's own DI (AddServices + AddPlaytimesDb) on a temporary folder and SQLite file, with the scope
///     validation of the host's Development environment.
/// </summary>
internal sealed class TestServices : IDisposable
{
    public TestServices(Dictionary<string, string?>? settings = null, Dictionary<string, string?>? overrides = null)
    {
        // A new folder for each instance keeps the SQLite file and data of one test apart from any
        // other.
        Folder = Directory.CreateTempSubdirectory("dooh-tests-").FullName;
        var values = new Dictionary<string, string?>
        {
            ["DoohPlaybackService:ConnectionString"] = $"Data Source={Path.Combine(Folder, "DoohPlaytimes.db")}",
            ["DoohPlaybackService:HolidaysFilePath"] = Path.Combine(Folder, "playtimes", "holidays.json"),
            ["DoohPlaybackService:PlayerHost"] = "127.0.0.1",
            ["DoohPlaybackService:UseLocalUdcFile"] = "false",
        };
        // Defaults come first, then settings, then overrides, so for the same key the later
        // dictionary wins.
        foreach (var (key, value) in (settings ?? new()).Concat(overrides ?? new()))
        {
            values[key] = value;
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection().AddLogging(x => x.AddProvider(Log).SetMinimumLevel(LogLevel.Debug));
        services.AddServices(configuration);
        services.AddPlaytimesDb(configuration);
        // PostConfigure runs after the bound configuration, so the data directory is the temporary
        // folder whatever the settings hold.
        services.PostConfigure<Config>(c => c.DoohPlaybackService.DataDir = new DirectoryInfo(Folder));
        Provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
    }

    public string Folder { get; }

    public LogLines Log { get; } = new();

    public ServiceProvider Provider { get; }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public static void Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The condition is checked before the time, so a condition met on the last try still
        // passes. Otherwise it checks again every 100 ms until 15 seconds are up.
        while (!condition())
        {
            Assert.True(stopwatch.ElapsedMilliseconds < timeoutMs, "Condition not met in time.");
            Thread.Sleep(100);
        }
    }

    public void WriteFile(string relativePath, string content)
    {
        var path = Path.Combine(Folder, relativePath);
        // Parent folders of the relative path are created first, so nested paths work in an empty
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public void Dispose()
    {
        // The provider is disposed first so the services and their DbContexts are gone before the
        // folder is deleted.
        Provider.Dispose();
        // Pooled SQLite connections can keep the database file open, which would make the delete
        // fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}

/*
 * Starts the service. Before any host exists, Main prepares the file system in a fixed order: it
 * copies a default config.ini from beside the assembly into the addon config directory when none
 * is there, clears its read-only flag, appends a logging section if it is missing, and creates the
 * workspace directory. Only then is the log level read, because Logging.GetLogLevelSafe builds its
 * own host over that same ini. The real host then takes the player configuration and the ini as
 * sources, logs a startup banner and runs until shutdown.
 */
using System.Diagnostics;
using System.Reflection;
using DoohPlaybackService.Extensions;
using DoohPlaybackService.Utilities;
using Peltara.Extensions.Configuration.PlayerConfigDb;
using Peltara.Extensions.Logging.Serilog.Player;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace DoohPlaybackService;

public class Program
{
    private static void Main(string[] args)
    {
        // Must run first, because every later step reads or writes ConfigFilePathStatic and would
        // throw if the file were absent.
        EnsureConfigIniExistsInAddonConfigsDirectory();
        EnsureConfigIniIsNotReadonly();
        EnsureConfigIniContainsDefaultLogLevels();
        EnsureWorkingDirectoryExists();
        // Reads the level from the prepared ini; any failure falls back to Information instead of
        // stopping startup.
        var logLevel = Logging.GetLogLevelSafe();

        var host = CreateHostBuilder(args, logLevel).Build();
        InitialLogging(host);
        host.Run();
    }

    private static void InitialLogging(IHost host)
    {
        var logger = host.Services.GetRequiredService<ILogger<Program>>();
        var config = host.Services.GetRequiredService<IOptions<Config>>().Value;
        var executingAssembly = Assembly.GetExecutingAssembly();
        var fvi = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
        logger.LogInformation(
            "#################################################################################");
        logger.LogInformation("### Started addon {AddonName} - {ProductVersion} - 3BAE0A9C-E4B3-468C-B4FC-177992DAE6C7",
            config.DoohPlaybackService.AddonName, fvi.ProductVersion);
        logger.LogInformation(
            "#################################################################################");

        if (config.Mock.MockAdServingApi)
        {
            logger.LogWarning(
                "AdServing API is mocked for testing mode. No actual requests to the AdServing API are performed.");
        }
    }

    private static void EnsureConfigIniExistsInAddonConfigsDirectory()
    {
        if (!Directory.Exists(DoohPlaybackServiceConfig.ConfigDirStatic))
        {
            Directory.CreateDirectory(DoohPlaybackServiceConfig.ConfigDirStatic);
        }

        var addonConfigFilePath =
            DoohPlaybackServiceConfig.ConfigFilePathStatic;

        // The copy happens only when the file is missing, so an edited config.ini is never
        // overwritten. File.Copy throws if no config.ini sits beside the assembly.
        if (!File.Exists(addonConfigFilePath))
        {
            var assemblyFile = new FileInfo(typeof(Program).Assembly.Location);
            var setupConfigFileInSameFolder = Path.Combine(assemblyFile.Directory?.FullName,
                DoohPlaybackServiceConfig.ConfigFileNameStatic);
            File.Copy(setupConfigFileInSameFolder, addonConfigFilePath);
        }
    }

    private static void EnsureConfigIniIsNotReadonly()
    {
        var fileInfo = new FileInfo(DoohPlaybackServiceConfig.ConfigFilePathStatic);
        fileInfo.IsReadOnly = false;
    }

    private static void EnsureConfigIniContainsDefaultLogLevels()
    {
        var configFileLines = File.ReadAllLines(DoohPlaybackServiceConfig.ConfigFilePathStatic).Select(x => x.Trim())
            .ToList();
        // Lines are trimmed before the check, so a header written with surrounding spaces still
        // counts and is not appended twice.
        if (configFileLines.Contains("[Logging:LogLevel]"))
        {
            // skip
        }
        else
        {
            // The leading NewLine entry ends any last line that has no trailing newline, so the
            // header always starts on its own line.
            File.AppendAllLines(DoohPlaybackServiceConfig.ConfigFilePathStatic,
                new[]
                {
                    Environment.NewLine, "[Logging:LogLevel]",
                    "System=None",
                    "Microsoft=None",
                });
        }
    }

    private static void EnsureWorkingDirectoryExists()
    {
        if (!Directory.Exists(DoohPlaybackServiceConfig.AddonWorkspaceDirStatic))
        {
            Directory.CreateDirectory(DoohPlaybackServiceConfig.AddonWorkspaceDirStatic);
        }
    }

    private static IHostBuilder CreateHostBuilder(string[] args, LogLevel logLevel)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureHostConfiguration(h =>
            {
            })
            .ConfigureAppConfiguration((h, c) =>
            {
                // workaround - configs added in Configure are somehow not visible to custom DI service registrations
                // so we are using this callback to build configuration sources
                // they are added without this problem
                c.Sources.Clear();
                c.AddPlayerConfiguration();
                // Added after the player configuration, so a key set in both takes its value from
                // the ini. The file is required and is reloaded when it changes.
                c.AddIniFile(DoohPlaybackServiceConfig.ConfigFilePathStatic, false, true);
            })
            .ConfigureLogging((context, logging) =>
            {
                logging.AddGfPlayerSerilog(context.Configuration,
                    DoohPlaybackServiceConfig.AddonNameStatic,
                    DoohPlaybackServiceConfig.AddonNameStatic);
                // The level read in Main becomes the minimum here. This value is fixed when the
                // host is built.
                logging.SetMinimumLevel(logLevel);
            })
            .ConfigureServices((hostContext, services) =>
            {
                services.AddServices(hostContext.Configuration);
                services.AddPlaytimesDb(hostContext.Configuration);
            });
    }
}

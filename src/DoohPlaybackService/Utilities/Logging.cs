/*
 * Determines the log level at startup, before the service host exists. GetLogLevel builds a
 * temporary host with the same configuration sources as Program, binds Config from it and maps
 * Dooh.LogLevel to a LogLevel, then disposes the host. GetLogLevelSafe turns any failure in that
 * path into Information.
 */
using Peltara.Extensions.Configuration.PlayerConfigDb;
using Peltara.Extensions.Logging.Serilog.Player;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace DoohPlaybackService.Utilities;

public static class Logging
{
    /// <summary>
    /// Retrieves log level from config during startup. Returns <code>LogLevel.Information</code> if retrieval fails.
    /// </summary>
    public static LogLevel GetLogLevelSafe()
    {
        try
        {
            // Any exception ends here, including a missing ini or a level name that cannot be
            // mapped.
            return GetLogLevel();
        }
        catch
        {
            return LogLevel.Information;
        }
    }

    private static LogLevel GetLogLevel()
    {
        using var host = Host.CreateDefaultBuilder()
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
                // The file is required, so a missing ini throws during Build and the caller falls
                // back to Information.
                c.AddIniFile(DoohPlaybackServiceConfig.ConfigFilePathStatic);
            })
            .ConfigureLogging((context, logging) =>
            {
                logging.AddGfPlayerSerilog(context.Configuration,
                    DoohPlaybackServiceConfig.AddonNameStatic, DoohPlaybackServiceConfig.AddonNameStatic);
            })
            .ConfigureServices((hostContext, services) =>
            {
                services.Configure<Config>(hostContext.Configuration);
            })
            .Build();
        try
        {
            var config = host.Services.GetService<IOptionsMonitor<Config>>()?.CurrentValue;
            if (config?.Dooh == null)
            {
                throw new Exception("Failed to read config to determine configured log level.");
            }

            var desiredLogLevel = MapLogLevel(config.Dooh.LogLevel);

            return desiredLogLevel;
        }
        catch (Exception e)
        {
            // Logs through the temporary host before it is disposed, then rethrows so
            // GetLogLevelSafe applies the fallback.
            var logger = host.Services.GetService<ILoggerFactory>()?.CreateLogger(typeof(Logging));
            logger?.LogError(e,
                "Failed to read config to determine configured log level. Using fallback log level <Information>.");
            throw;
        }
    }

    private static LogLevel MapLogLevel(string logLevel)
    {
        // Matching ignores case and accepts Debug, Info, Notice, Warn and Error. The default
        // NOTICE maps to Information, while a name such as Verbose throws.
        if (string.Equals(logLevel, LogLevel.Debug.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return LogLevel.Debug;
        }

        if (string.Equals(logLevel, "Info", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(logLevel, "Notice", StringComparison.OrdinalIgnoreCase))
        {
            return LogLevel.Information;
        }

        if (string.Equals(logLevel, "Warn", StringComparison.OrdinalIgnoreCase))
        {
            return LogLevel.Warning;
        }

        if (string.Equals(logLevel, LogLevel.Error.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return LogLevel.Error;
        }

        throw new Exception($"Failed to map log level <{logLevel}> from player config settings.");
    }
}

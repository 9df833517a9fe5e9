/*
 * Builds a Serilog file logger and registers it as a provider on the given ILoggingBuilder. Each
 * optional setting comes from its argument when one is passed. Otherwise it comes from the
 * "Logging:Serilog" configuration section, and failing that from a fixed default. Files go to a
 * folder named after the application under Paths.LogPath unless a directory is given, and they
 * roll daily. Events pass through the level-label enricher and the caller's enrichers, plus the
 * namespace-stripping enricher when a prefix is supplied.
 */
using Peltara.Extensions.Logging.Serilog.Player.LogEventEnrichers;
using Peltara.Framework.QtPlayerIntegration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Extensions.Logging;
using System;

namespace Peltara.Extensions.Logging.Serilog.Player
{
    public static class Extensions
    {
        public static ILoggingBuilder AddGfPlayerSerilog
        (
            this ILoggingBuilder logging,
            IConfiguration configuration,
            string applicationName,
            string namespacePrefixToRemove = default,
            // Follow
            // https://learn.microsoft.com/de-de/dotnet/core/extensions/console-log-formatter#evaluate-the-message-template
            // for more information about the output template
            string outputTemplate = default,
            string logDir = default,
            bool? buffered = default,
            bool? shared = default,
            bool? rollOnFileSizeLimit = default,
            int? retainedFileCountLimit = default,
            ILogEventEnricher[] enrichers = default,
            IDestructuringPolicy[] destructuringPolicies = default
        )
        {
            var basePath = Paths.LogPath;

            if (logDir is null)
            {
                logDir = System.IO.Path.Combine(basePath, applicationName);
            }

            // With an empty base name and daily rolling, Serilog inserts the date before the
            // extension, so files are named by date alone with ".log".
            var filePath = System.IO.Path.Combine(logDir, ".log");

            // An explicit argument always wins; GetValue falls back to defaultValue only when the
            // key is absent.
            buffered = buffered ?? configuration.GetValue("Logging:Serilog:Buffered", defaultValue: false);
            shared = shared ?? configuration.GetValue("Logging:Serilog:Shared", defaultValue: false);
            retainedFileCountLimit = retainedFileCountLimit ?? configuration.GetValue("Logging:Serilog:RetainedFileCountLimit", defaultValue: 31);
            rollOnFileSizeLimit = rollOnFileSizeLimit ?? configuration.GetValue("Logging:Serilog:RollOnFileSizeLimit", defaultValue: false);
            enrichers = enrichers ?? Array.Empty<ILogEventEnricher>();
            destructuringPolicies = destructuringPolicies ?? Array.Empty<IDestructuringPolicy>();
            outputTemplate = outputTemplate ?? configuration
                .GetValue
                (
                    "Logging:Serilog:OutputTemplate",
                    defaultValue: "{Timestamp:dd.MM.yyyy HH:mm:ss.fff} - {GfLogLevel}: {SourceContext}: {Message:lj}{NewLine}{Exception}"
                );

            // The size limit is 50 MiB per file; once reached, further events are dropped until
            // the next roll unless rollOnFileSizeLimit starts a new numbered file.
            var loggerConfiguration = new LoggerConfiguration()
                .WriteTo.File
                (
                    filePath,
                    outputTemplate: outputTemplate,
                    fileSizeLimitBytes: 52_428_800,
                    buffered: buffered.Value,
                    shared: shared.Value,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: rollOnFileSizeLimit.Value,
                    retainedFileCountLimit: retainedFileCountLimit
                )
                .Destructure.With(destructuringPolicies)
                .Enrich.FromLogContext()
                .Enrich.With<GfLogLevelEnricher>()
                .Enrich.With(enrichers)
                .MinimumLevel.Verbose();

            if (!String.IsNullOrWhiteSpace(namespacePrefixToRemove))
            {
                // The trailing dot means prefix "A.B" strips "A.B." from "A.B.C", giving "C"
                // rather than ".C", and it leaves "A.BX.C" alone.
                if(!namespacePrefixToRemove.EndsWith('.'))
                {
                    namespacePrefixToRemove += ".";
                }

                loggerConfiguration.Enrich.With(new RemoveNamespaceEnricher(namespacePrefixToRemove));
            }

            var log = loggerConfiguration.CreateLogger();

            logging.AddProvider(new SerilogLoggerProvider(log));

            return logging;
        }
    }
}

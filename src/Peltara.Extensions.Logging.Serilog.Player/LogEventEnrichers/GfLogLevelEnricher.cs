/*
 * Maps each Serilog level onto a text label stored as the GfLogLevel property, which the default
 * output template prints.
 */
using Serilog.Core;
using Serilog.Events;

namespace Peltara.Extensions.Logging.Serilog.Player.LogEventEnrichers
{
    public class GfLogLevelEnricher : ILogEventEnricher
    {
        void ILogEventEnricher.Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Verbose, Debug and Information become INFO 5, 4 and 3; Error and Fatal share ERROR.
            var value = logEvent.Level switch
            {
                LogEventLevel.Verbose => "INFO 5",
                LogEventLevel.Debug => "INFO 4",
                LogEventLevel.Information => "INFO 3",
                LogEventLevel.Warning => "WARNING",
                LogEventLevel.Error => "ERROR",
                LogEventLevel.Fatal => "ERROR",
                _ => string.Empty
            };

            var gfLoglevelProp = new LogEventProperty
            (
                "GfLogLevel",
                new ScalarValue(value)
            );

            // IfAbsent keeps any GfLogLevel already attached, for example one pushed through the
            // log context.
            logEvent.AddPropertyIfAbsent(gfLoglevelProp);
        }
    }
}

using Serilog.Core;
using Serilog.Events;
using System;

namespace Peltara.Extensions.Logging.Serilog.Player.LogEventEnrichers
{
    public class RemoveNamespaceEnricher : ILogEventEnricher
    {
        public RemoveNamespaceEnricher(string @namespace)
        {
            Namespace = @namespace;
        }

        public string Namespace { get; }

        void ILogEventEnricher.Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (logEvent.Properties.GetValueOrDefault("SourceContext") is ScalarValue scalarValue)
            {
                var cleanedValue = (scalarValue.Value as string)?.Replace(Namespace, String.Empty);

                var sourceContextProp = new LogEventProperty
                (
                    "SourceContext",
                    new ScalarValue(cleanedValue)
                );

                logEvent.AddOrUpdateProperty(sourceContextProp);
            }
        }
    }
}

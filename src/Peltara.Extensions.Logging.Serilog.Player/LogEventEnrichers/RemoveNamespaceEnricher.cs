/*
 * Shortens the SourceContext property by removing a fixed leading namespace, so output lines show
 * a shorter logger category.
 */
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
            // Events without a scalar SourceContext are left unchanged.
            if (logEvent.Properties.GetValueOrDefault("SourceContext") is ScalarValue scalarValue)
            {
                // The comparison is ordinal and case-sensitive. Namespace "A.B." turns "A.B.C"
                // into "C"; a non-matching string is kept, while a non-string scalar becomes null.
                var cleanedValue = scalarValue.Value is string sourceContext && sourceContext.StartsWith(Namespace, StringComparison.Ordinal)
                    ? sourceContext.Substring(Namespace.Length)
                    : scalarValue.Value as string;

                var sourceContextProp = new LogEventProperty
                (
                    "SourceContext",
                    new ScalarValue(cleanedValue)
                );

                // AddOrUpdate replaces the original SourceContext instead of being ignored like
                // AddIfAbsent.
                logEvent.AddOrUpdateProperty(sourceContextProp);
            }
        }
    }
}

/*
 * A Serilog enricher that renders the event's template with its property values and stores the
 * resulting text as "message" unless that property exists.
 */
using Serilog.Core;
using Serilog.Events;

namespace LiveryLink.Common.Logging;

public class MessagePropertyEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var message = logEvent.RenderMessage();
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("message", message));
    }
}

/*
 * A Serilog enricher that adds an "app.version" property to each log event from the entry
 * assembly's version, cut to three parts; an existing property is kept.
 */
using System.Reflection;

using Serilog.Core;
using Serilog.Events;

namespace LiveryLink.Common.Logging;

public class AppVersionEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var version = Assembly.GetEntryAssembly().GetName().Version!;
        var shortVersion = new Version(version.Major, version.Minor, version.Build);
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("app.version", shortVersion.ToString()));
    }
}

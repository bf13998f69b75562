/*
 * Adds the pilot's callsign and an "anonymous" flag to each Serilog event, but only while
 * DcsConfig.Pilot is set.
 */
using LiveryLink.Common;
using LiveryLink.Core;

using Serilog.Core;
using Serilog.Events;

namespace LiveryLink.Logging;

public class CallsignEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (DcsConfig.Pilot is not null)
        {
            var isAnonymous = Settings.Instance.DeveloperDiagnostics == SendTelemetry.Anonymous;
            
            // The anonymised callsign is used when telemetry is set to Anonymous or when the real
            // callsign is null.
            var pilot = isAnonymous || DcsConfig.Pilot.Callsign is null
                ? DcsConfig.Pilot.CallsignAnonymised 
                : DcsConfig.Pilot.Callsign;
            
            // AddPropertyIfAbsent leaves any callsign or anonymous value already on the event
            // untouched.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("callsign", pilot));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("anonymous", isAnonymous));
        }
    }
}

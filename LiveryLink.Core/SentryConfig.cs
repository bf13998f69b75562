/*
 * Copies the pilot's identity and telemetry choice into the Sentry scope; nothing changes while
 * DcsConfig.Pilot is null.
 */
using Sentry;

namespace LiveryLink.Core;

public static class SentryConfig
{
    public static void ConfigureScope()
    {
        SentrySdk.ConfigureScope(s =>
        {
            if (DcsConfig.Pilot is not null)
            {
                // Settings.Instance throws until Settings.Configure has run, so settings must be
                // configured whenever a pilot exists.
                var isAnonymous = Settings.Instance.DeveloperDiagnostics == LiveryLink.Common.SendTelemetry.Anonymous;
                s.SetTag("anonymous", isAnonymous.ToString());
                // Anonymous diagnostics send the anonymised callsign; otherwise the real one is
                // preferred and the anonymised one is the fallback.
                var username = isAnonymous ? DcsConfig.Pilot.CallsignAnonymised : DcsConfig.Pilot.Callsign ?? DcsConfig.Pilot.CallsignAnonymised;
                // With no username yet the user is replaced whole; otherwise only Id and Username
                // are overwritten and other user fields stay.
                if (s.User.Username == null)
                {
                    s.User = new()
                    {
                        Id = DcsConfig.Pilot.Guid?.ToString(),
                        Username = username
                    };
                }
                else
                {
                    s.User.Id = DcsConfig.Pilot.Guid?.ToString();
                    s.User.Username = username;
                }
            }
        });
    }
}

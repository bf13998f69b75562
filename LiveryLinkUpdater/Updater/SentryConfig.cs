/*
 * Sets the pilot's identity and an "anonymous" tag on the global Sentry scope once DCS pilot
 * details have loaded, and does nothing while Pilot is null. OnStartup calls it after starting the
 * pilot load, separately from the scope set in App.AddSentry.
 */
using LiveryLink.Common;
using LiveryLink.Core;
using Sentry;

namespace LiveryLink.Updater;

public static class SentryConfig
{
    public static void ConfigureScope()
    {
        // Like App.AddSentry, anonymous diagnostics send the anonymised callsign; otherwise the
        // real callsign is sent, with the anonymised one as a fallback.
        SentrySdk.ConfigureScope(s =>
        {
            if (DcsConfig.Pilot != null)
            {
                var anonymous = Settings.Instance.DeveloperDiagnostics == SendTelemetry.Anonymous;
                s.SetTag("anonymous", anonymous.ToString());
                var id = DcsConfig.Pilot.Guid?.ToString();
                var username = anonymous ? DcsConfig.Pilot.CallsignAnonymised : DcsConfig.Pilot.Callsign ?? DcsConfig.Pilot.CallsignAnonymised;

                // Unlike App.AddSentry, this replaces the user whenever no username is set, even
                // if the chosen username is null.
                if (s.User.Username == null)
                {
                    s.User = new SentryUser
                    {
                        Id = id,
                        Username = username
                    };
                }
                else
                {
                    s.User.Id = id;
                    s.User.Username = username;
                }
            }
        });
    }
}

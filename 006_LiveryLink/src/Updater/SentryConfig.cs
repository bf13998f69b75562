using LiveryLink.Common;
using LiveryLink.Core;
using Sentry;

namespace LiveryLink.Updater;

public static class SentryConfig
{
    public static void ConfigureScope()
    {
        // Unlike App.AddSentry, this ignores the anonymous flag for the username: it sends the
        // real callsign when one exists and uses the anonymised one only as a fallback.
        SentrySdk.ConfigureScope(s =>
        {
            if (DcsConfig.Pilot != null)
            {
                var anonymous = Settings.Instance.DeveloperDiagnostics == SendTelemetry.Anonymous;
                s.SetTag("anonymous", anonymous.ToString());
                var id = DcsConfig.Pilot.Guid?.ToString();

                // A fresh SentryUser is created only when no username is set yet; otherwise the
                // existing user is updated in place.
                if (s.User.Username == null)
                {
                    s.User = new SentryUser
                    {
                        Id = id,
                        Username = DcsConfig.Pilot.Callsign ?? DcsConfig.Pilot.CallsignAnonymised
                    };
                }
                else
                {
                    s.User.Id = id;
                    s.User.Username = DcsConfig.Pilot.Callsign ?? DcsConfig.Pilot.CallsignAnonymised;
                }
            }
        });
    }
}

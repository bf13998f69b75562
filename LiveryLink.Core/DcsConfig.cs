/*
 * Builds the pilot details kept in the static Pilot property. It starts from the anonymous
 * provider's result. When the configured DCS Saved Games folder exists, it then overwrites the
 * callsign with the one read from DCS. Any exception is sent to Sentry and gives null, while Pilot
 * keeps whatever was assigned before the failure.
 */
using LiveryLink.Core.UserData;
using Sentry;

namespace LiveryLink.Core;

public static class DcsConfig
{
    public static PilotDetails? Pilot { get; set; }

    public static PilotDetails? GetPilotDetails()
    {
        try
        {
            var anonymousCallsignProvider = new AnonymousCallsignProvider();
            Pilot = anonymousCallsignProvider.GetPilotDetails();

            if (!string.IsNullOrWhiteSpace(Settings.Instance.DcsSavedGamesFolder) && Path.Exists(Settings.Instance.DcsSavedGamesFolder))
            {
                var callsignProvider = new DcsCallsignProvider();
                var callsign = callsignProvider.GetCallsign();

                // When the anonymous provider gave null, the DCS callsign also serves as the
                // anonymised callsign.
                Pilot ??= new PilotDetails
                {
                    Callsign = callsign,
                    CallsignAnonymised = callsign,
                };

                Pilot.Callsign = callsign;
            }

            return Pilot;
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }

        return null;
    }
}

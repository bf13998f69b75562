/*
 * Checks where the pilot's callsign comes from. Files are written under the configured DCS
 * saved-games folder and read by DcsCallsignProvider, with nicknames.lua taking precedence over
 * logbook.lua, and logbook.lua over a dcs.crash log. It also checks the user name that Sentry's
 * scope gets for each telemetry setting, the null result when no file exists, and that the
 * anonymous callsign is stable. Write builds its path from Settings.Instance, so it must run after
 * TestEnvironment.ConfigureSettings has set up the settings.
 */
using LiveryLink.Common;
using LiveryLink.Core;
using LiveryLink.Core.UserData;
using Sentry;
using Xunit;

namespace LiveryLink.Tests;

public class CallsignTests
{
    private static void Write(string relativePath, string content)
    {
        var path = Path.Combine(Settings.Instance.DcsSavedGamesFolder!, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    [Fact]
    public void Callsign_comes_from_nicknames_then_the_logbook_then_a_crash_log()
    {
        TestEnvironment.ConfigureSettings();
        Write("Logs/dcs.crash", "# crash\nUserName: 'Crash Pilot'\n");
        Assert.Equal("Crash Pilot", DcsCallsignProvider.GetPilotCallsign());

        // The logbook holds two name entries, and the expected result is the second, "Log Pilot",
        // not "New callsign"; the crash log written above is still present and is now overridden.
        Write("MissionEditor\\logbook.lua", "logbook = {\n\t[\"name\"] = \"New callsign\",\n\t[\"name\"] = \"Log Pilot\",\n}\n");
        Assert.Equal("Log Pilot", DcsCallsignProvider.GetPilotCallsign());

        // Both earlier files stay on disk, so this shows nicknames.lua outranking the logbook and
        // the crash log together.
        Write("Config\\nicknames.lua", "nicknames = {\n\tUCID = \"0123abcd\",\n\tPlayerName = \"Nick Pilot\",\n}\n");
        Assert.Equal("Nick Pilot", DcsCallsignProvider.GetPilotCallsign());
    }

    [Fact]
    public void Telemetry_user_is_the_anonymised_callsign_unless_diagnostics_may_name_the_pilot()
    {
        TestEnvironment.ConfigureSettings(s => s.DeveloperDiagnostics = SendTelemetry.Anonymous);
        Write("Config\\nicknames.lua", "PlayerName = \"Nick Pilot\"\n");
        var pilot = DcsConfig.GetPilotDetails()!;
        // SentrySdk.ConfigureScope only runs its callback when the SDK is enabled, so Sentry is
        // started here; disposing the returned handle at the end of the test shuts it down again.
        using var sentry = SentrySdk.Init(o => o.Dsn = "http://key@localhost:9/1");
        string? username = null;

        SentryConfig.ConfigureScope();
        SentrySdk.ConfigureScope(s => username = s.User.Username);
        Assert.Equal(pilot.CallsignAnonymised, username);

        // The setting is changed on the live settings object, and ConfigureScope is called again
        // so the scope picks up the change.
        Settings.Instance.DeveloperDiagnostics = SendTelemetry.All;
        SentryConfig.ConfigureScope();
        SentrySdk.ConfigureScope(s => username = s.User.Username);
        Assert.Equal("Nick Pilot", username);
    }

    [Fact]
    public void No_callsign_anywhere_gives_null()
    {
        TestEnvironment.ConfigureSettings();
        // This passes only while this test's settings point at a folder holding no nicknames,
        // logbook or crash file.
        Assert.Null(new DcsCallsignProvider().GetCallsign());
    }

    [Fact]
    public void Anonymous_callsign_is_the_same_for_the_same_machine()
    {
        var first = new AnonymousCallsignProvider().GetPilotDetails()!;
        var second = new AnonymousCallsignProvider().GetPilotDetails()!;

        Assert.NotNull(first.Guid);
        // Two separately created providers must give equal details, so the callsign cannot depend
        // on the instance or on a fresh random value.
        Assert.Equal(first, second);
        // The anonymised name must be one word, a space, a digit from 1 to 6, a dash, a digit from
        // 1 to 4, then " | " and one more word.
        Assert.Matches(@"^\w+ [1-6]-[1-4] \| \w+$", first.CallsignAnonymised);
    }
}

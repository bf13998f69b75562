/*
 * Installs the embedded DCS mod into the test's saved-games folder and reads the result back
 * through DcsState. A mod installed with the app's own version is installed, up to date and
 * reports that script version. Removing it raises no Event.Notify.OnError, even when repeated or
 * when the folder is already gone. A mod installed with an older version only counts as up to date
 * once both the Mods and the Scripts folders have been reinstalled.
 */
using LiveryLink.Core;
using LiveryLink.Core.DcsMod;
using Xunit;

namespace LiveryLink.Tests;

public class DcsModTests
{
    [Fact]
    public async Task Installed_mod_is_up_to_date_and_removing_it_uninstalls_it_without_error_when_repeated()
    {
        TestEnvironment.ConfigureSettings();
        var installer = new EmbeddedDcsModInstaller(TestEnvironment.AppVersion);

        await installer.InstallMod();
        var state = DcsState.GetCurrent();
        Assert.True(state.IsInstalled);
        Assert.True(state.IsUpToDate(TestEnvironment.AppVersion));
        Assert.Equal(TestEnvironment.AppVersion, state.ScriptVersion);

        var errors = new List<string>();
        // OnError is a static event, so the handler is removed in finally; a failing RemoveMod
        // would otherwise leave it attached for later tests.
        EventHandler<string> onError = (_, message) => errors.Add(message);
        Event.Notify.OnError += onError;
        try
        {
            // Removed twice, then with the folder it was in gone.
            installer.RemoveMod();
            installer.RemoveMod();
            Directory.Delete(Settings.Instance.DcsSavedGamesFolder!, true);
            installer.RemoveMod();
        }
        finally
        {
            Event.Notify.OnError -= onError;
        }
        Assert.Empty(errors);
        Assert.True(DcsState.GetCurrent().IsUninstalled);
    }

    [Fact]
    public async Task Mod_of_an_older_version_is_not_up_to_date_until_the_updater_installs_both_folders()
    {
        TestEnvironment.ConfigureSettings();
        await new EmbeddedDcsModInstaller(new Version(0, 29, 0)).InstallMod();
        Assert.False(DcsState.GetCurrent().IsUpToDate(TestEnvironment.AppVersion));

        var installer = new EmbeddedDcsModInstaller(TestEnvironment.AppVersion);
        await installer.InstallFolder("Mods");
        // Reinstalling the Mods folder alone is not enough, because the Scripts folder still holds
        // the older version.
        Assert.False(DcsState.GetCurrent().IsUpToDate(TestEnvironment.AppVersion));
        await installer.InstallFolder("Scripts");
        Assert.True(DcsState.GetCurrent().IsUpToDate(TestEnvironment.AppVersion));
    }
}

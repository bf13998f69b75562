using LiveryLink.Common.Config;
using LiveryLink.Core;
using Xunit;

namespace LiveryLink.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Settings live under the real ApplicationData folder. A unique file name keeps tests apart,
    /// and Dispose deletes it.
    /// </summary>
    private readonly string _name = $"tests-{Guid.NewGuid():N}.json";

    private string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveryLink", _name);

    [Fact]
    public void Saved_settings_load_again_and_the_next_run_is_not_the_first()
    {
        var settings = new FileSettings<AppSettings>(_name);
        Assert.True(settings.IsFirstRun);
        settings.Instance.DcsLiveriesFolder = @"C:\Saved Games\DCS\Liveries";
        settings.Instance.TagInstalledLiveries = TagLiveries.ByCoalition;
        settings.Instance.DownloadSpeedLimit = 2048;
        // Save also stamps the given version, which the next load reports.
        settings.Save(new Version(0, 30, 0));

        var loaded = new FileSettings<AppSettings>(_name);
        Assert.False(loaded.IsFirstRun);
        Assert.Equal(@"C:\Saved Games\DCS\Liveries", loaded.Instance.DcsLiveriesFolder);
        Assert.Equal(TagLiveries.ByCoalition, loaded.Instance.TagInstalledLiveries);
        Assert.Equal(2048, loaded.Instance.DownloadSpeedLimit);
        Assert.Equal(new Version(0, 30, 0), loaded.Instance.Version);
    }

    [Fact]
    public void Corrupt_settings_count_as_a_first_run_with_defaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // An unreadable file counts as a first run, and the defaults apply, with sharing on.
        File.WriteAllText(FilePath, "{ corrupt");

        var settings = new FileSettings<AppSettings>(_name);
        Assert.True(settings.IsFirstRun);
        Assert.True(settings.Instance.ShareLiveries);
    }

    [Fact]
    public void Update_has_failed_while_the_expected_version_is_newer_and_older_versions_are_told()
    {
        var settings = new FileSettings<AppSettings>(_name);
        settings.Instance.Version = new Version(0, 29, 0);
        // Without an ExpectedVersion an update never counts as failed. A stored version below the
        // running one is old.
        Assert.False(settings.HasUpdateFailed(new Version(0, 30, 0)));
        Assert.True(settings.IsOldVersion(new Version(0, 30, 0)));

        settings.Instance.ExpectedVersion = new Version(0, 31, 0);
        // An update has failed only while the expected version is newer than the one running.
        Assert.True(settings.HasUpdateFailed(new Version(0, 30, 0)));
        Assert.False(settings.HasUpdateFailed(new Version(0, 31, 0)));
        Assert.False(settings.IsOldVersion(new Version(0, 29, 0)));
    }

    public void Dispose() => File.Delete(FilePath);
}

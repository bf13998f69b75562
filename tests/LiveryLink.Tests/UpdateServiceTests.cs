using LiveryLink.Core;
using LiveryLink.Core.Updater;
using LiveryLink.ReleaseServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LiveryLink.Tests;

/// <summary>
/// The update check through UpdateService and the real UpdateChecker, pointed by LIVERYLINK_GITHUB_URL
/// at the stand-in release server. A copy of this test assembly (version 1.0.0) stands in as the
/// running LiveryLink.exe.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private static readonly string ProcessFolder = Path.GetDirectoryName(Environment.ProcessPath)!;
    private readonly string _releases = TestEnvironment.NewFolder();
    private readonly StandInReleaseServer _server;

    public UpdateServiceTests()
    {
        var port = TestEnvironment.FreePort();
        _server = new StandInReleaseServer(port, _releases);
        _server.Start();
        Environment.SetEnvironmentVariable("LIVERYLINK_GITHUB_URL", $"http://127.0.0.1:{port}/");
        File.Copy(typeof(UpdateServiceTests).Assembly.Location, Path.Combine(ProcessFolder, "LiveryLink.exe"), true);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("LIVERYLINK_GITHUB_URL", null);
        File.Delete(Path.Combine(ProcessFolder, "LiveryLink.exe"));
        File.Delete(Path.Combine(ProcessFolder, "LiveryLinkUpdater.exe"));
        if (Directory.Exists(Default.Folder.UpdatesDownload))
        {
            Directory.Delete(Default.Folder.UpdatesDownload, true);
        }
    }

    private string Release(string version)
    {
        var path = Path.Combine(_releases, $"LiveryLink.v{version}.zip");
        File.WriteAllBytes(path, InstallTests.Zip(("LiveryLink/LiveryLink.exe", [1]), ("LiveryLink/LiveryLinkUpdater.exe", [4, 2])));
        return Path.Combine(Default.Folder.UpdatesDownload, Path.GetFileName(path));
    }

    private static async Task<string?> CheckForUpdates(Action<AppSettings>? change = null)
    {
        var settings = TestEnvironment.ConfigureSettings(change);
        using var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        await using var service = new UpdateService(settings, new UpdateChecker(services.GetRequiredService<IHttpClientFactory>()));
        await service.CheckForUpdates();
        return service.UpdatePath;
    }

    [Fact]
    public async Task Newer_release_is_downloaded_gives_up_its_updater_and_is_recorded_for_shutdown()
    {
        Release("0.9.0");
        var download = Release("1.1.0");

        Assert.Equal(download, await CheckForUpdates());
        Assert.Equal(new byte[] { 4, 2 }, File.ReadAllBytes(Path.Combine(ProcessFolder, "LiveryLinkUpdater.exe")));
        Assert.Equal(new Version(1, 1, 0), Settings.Instance.ExpectedVersion);
    }

    [Fact]
    public async Task Without_auto_update_a_newer_release_is_announced_and_not_downloaded()
    {
        var download = Release("1.1.0");
        (Version, Uri)? announced = null;
        EventHandler<(Version, Uri)> onAvailable = (_, update) => announced = update;
        Event.Update.OnAvailable += onAvailable;
        try
        {
            Assert.Null(await CheckForUpdates(s => s.AutoUpdate = false));
        }
        finally
        {
            Event.Update.OnAvailable -= onAvailable;
        }

        Assert.Equal(new Version(1, 1, 0), announced?.Item1);
        Assert.EndsWith("/releases/tag/v1.1.0", announced?.Item2.ToString());
        Assert.False(File.Exists(download));
    }

    [Fact]
    public async Task Release_no_newer_than_the_running_app_leaves_nothing_to_install()
    {
        var download = Release("1.0.0");

        Assert.Null(await CheckForUpdates());
        Assert.False(File.Exists(download));
        Assert.Null(Settings.Instance.ExpectedVersion);
    }
}

using LiveryLink.Common;
using LiveryLink.Core;
using LiveryLink.Core.Updater;
using Xunit;

namespace LiveryLink.Tests;

public class UpdateServiceTests
{
    private sealed class Checker((Version, string?) result) : IUpdateChecker
    {
        public Task<(Version version, string installerPath)> CheckAndDownload(bool download, bool notify, INotifierProgress? progress = null)
            => Task.FromResult(result)!;
    }

    [Fact]
    public async Task Downloaded_release_gives_up_its_updater_and_is_recorded_for_shutdown()
    {
        var settings = TestEnvironment.ConfigureSettings();
        var release = Path.Combine(TestEnvironment.NewFolder(), "LiveryLink.v0.31.0.zip");
        File.WriteAllBytes(release, InstallTests.Zip(("LiveryLink/LiveryLink.exe", [1]), ("LiveryLink/LiveryLinkUpdater.exe", [4, 2])));
        var updater = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "LiveryLinkUpdater.exe");
        await using var service = new UpdateService(settings, new Checker((new Version(0, 31, 0), release)));
        try
        {
            await service.CheckForUpdates();

            Assert.Equal(release, service.UpdatePath);
            Assert.Equal(new byte[] { 4, 2 }, File.ReadAllBytes(updater));
            Assert.Equal(new Version(0, 31, 0), settings.Instance.ExpectedVersion);
        }
        finally
        {
            File.Delete(updater);
        }
    }

    [Fact]
    public async Task No_new_release_leaves_nothing_to_install()
    {
        var settings = TestEnvironment.ConfigureSettings();
        await using var service = new UpdateService(settings, new Checker((TestEnvironment.AppVersion, null)));

        await service.CheckForUpdates();

        Assert.Null(service.UpdatePath);
        Assert.Null(settings.Instance.ExpectedVersion);
    }
}

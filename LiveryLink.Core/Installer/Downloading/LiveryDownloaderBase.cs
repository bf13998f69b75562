using LiveryLink.Common;

namespace LiveryLink.Core.Installer.Downloading;

/// <summary>
/// Lets a downloader be written against its own manifest type while callers hand it any manifest.
/// </summary>
public abstract class LiveryDownloaderBase<TManifest> where TManifest : LiveryManifest
{
    public abstract Task<string> DownloadAsync(TManifest manifest, string downloadPath, int? throttleLimitBps = null, INotifierProgress? progress = null);

    public Task<string> DownloadAsync(LiveryManifest manifest, string downloadPath, int? throttleLimitBps = null, INotifierProgress? progress = null)
        => DownloadAsync((TManifest)manifest, downloadPath, throttleLimitBps, progress);
}

/*
 * Declares downloading a manifest's livery to a path, with an optional bytes-per-second throttle
 * and progress reporter, returning a string asynchronously.
 */
using LiveryLink.Common;
using LiveryLink.Network;

namespace LiveryLink.Core.Installer.Downloading;

public interface ILiveryDownloader
{
    public LiverySource Source { get; }
    public string[] AllowedDownloadHosts { get; }
    public Task<string> DownloadAsync(LiveryManifest manifest, string downloadPath, int? throttleLimitBps = null, INotifierProgress? progress = null);
}
